using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using DravoLix.Core.Updates;

namespace DravoLix.Shell.Service;

/// <summary>
/// Accepts an update package only when Windows trusts its Authenticode signature and it is signed by
/// the same publisher as the running build. Returns null for an accepted package, else the failure code.
/// </summary>
internal sealed class AuthenticodeSignatureVerifier : IPackageSignatureVerifier
{
    /// <summary>
    /// Action id handed to WinVerifyTrust, selecting the generic Authenticode verification policy.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    /// <summary>
    /// These must match the WINTRUST_DATA constants: no UI, revocation checks on the whole chain, a
    /// file subject, and the verify and close state actions.
    /// </summary>
    private const uint UiNone = 2;
    private const uint RevokeWholeChain = 1;
    private const uint ChoiceFile = 1;
    private const uint StateActionVerify = 1;
    private const uint StateActionClose = 2;

    private readonly string _runningExecutable;

    public AuthenticodeSignatureVerifier(string runningExecutable)
    {
        _runningExecutable = runningExecutable ?? throw new ArgumentNullException(nameof(runningExecutable));
    }

    /// <summary>
    /// Checks run in order: own signer, then trust, then publisher. The package is read twice, once
    /// by WinVerifyTrust and once for its signer.
    /// </summary>
    public string Verify(string packagePath)
    {
        // An unsigned build has no publisher to compare with, so it installs nothing.
        var expected = SignerOf(_runningExecutable);
        if (expected is null)
            return UpdateFailureCodes.UnsignedBuild;
        if (!IsTrusted(packagePath))
            return UpdateFailureCodes.SignatureInvalid;
        // Publishers match on the exact certificate subject string; null means accepted, as the
        // interface expects.
        return string.Equals(SignerOf(packagePath), expected, StringComparison.Ordinal)
            ? null!
            : UpdateFailureCodes.SignerMismatch;
    }

    /// <summary>
    /// Reads only the embedded signer certificate without checking its chain, which is why Verify
    /// also calls IsTrusted.
    /// </summary>
    private static string? SignerOf(string path)
    {
        try
        {
            // The only API that reads the signer out of a signed file; the certificate loader reads
            // certificate files, not Authenticode signatures.
#pragma warning disable SYSLIB0057
            return X509Certificate.CreateFromSignedFile(path).Subject;
#pragma warning restore SYSLIB0057
        }
        catch
        {
            // Unsigned, missing or unreadable files all land here and count as having no signer.
            return null;
        }
    }

    private static bool IsTrusted(string path)
    {
        var file = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = path,
        };
        // Unmanaged copy of the file info, because WinTrustData reaches it through pFile; it must
        // stay allocated until the close call returns.
        var filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(file, filePointer, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = UiNone,
                fdwRevocationChecks = RevokeWholeChain,
                dwUnionChoice = ChoiceFile,
                pFile = filePointer,
                dwStateAction = StateActionVerify,
            };
            // A handle of -1 tells WinVerifyTrust there is no interactive window, so it never
            // prompts.
            var result = WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data);
            // The close call releases the state the verify call left in hWVTStateData, so it
            // reuses the same struct and runs whatever the result.
            data.dwStateAction = StateActionClose;
            WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data);
            // Only 0 counts as trusted; every other code rejects the package.
            return result == 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Frees the marshalled path string before the block that holds it.
            Marshal.DestroyStructure<WinTrustFileInfo>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }

    /// <summary>
    /// Field order and types mirror the native struct; cbStruct carries its size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WinTrustData data);
}
