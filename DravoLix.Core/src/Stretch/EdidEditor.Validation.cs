/*
 * Checks a monitor's EDID before it is edited. TryValidate rejects, in this order, a null or short
 * array, a length that is not whole blocks, and a wrong leading header, and it returns false with
 * a reason the user can read.
 */
namespace DravoLix.Core.Stretch;

public static partial class EdidEditor
{
    private static readonly byte[] Header = { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 };

    /// <summary>
    /// The EDID must be whole 128-byte blocks, at least one, starting with the fixed EDID header.
    /// </summary>
    private static bool TryValidate(byte[] edid, out string detail)
    {
        detail = string.Empty;
        // Null and short arrays are caught first, so the header slice below never reaches past the
        // array's end.
        if (edid is null || edid.Length < BlockSize)
        {
            detail = "The monitor's EDID is missing or shorter than one 128-byte block.";
            return false;
        }
        if (edid.Length % BlockSize != 0)
        {
            detail = $"The monitor's EDID is {edid.Length} bytes, not a whole number of 128-byte blocks.";
            return false;
        }
        if (!edid.AsSpan(0, Header.Length).SequenceEqual(Header))
        {
            detail = "The monitor's EDID does not start with the EDID header.";
            return false;
        }
        return true;
    }
}
