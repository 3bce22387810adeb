using System;

namespace DravoLix.Core.TweakEngine
{
    /// <summary>
    /// Self-describing, JSON-serializable record of a registry value's prior state, captured before
    /// mutation. Byte arrays are base64-encoded so the snapshot survives a full round trip through
    /// the JSON state store.
    /// </summary>
    public sealed record RegistryTweakSnapshot(
        bool WasPresent,
        TweakRegistryValueKind Kind,
        string? StringValue,
        long? NumberValue,
        string[]? MultiStringValue,
        string? BinaryValueBase64)
    {
        /// <summary>
        /// Converts the snapshot back to the value type this registry kind stores at runtime:
        /// int for <see cref="TweakRegistryValueKind.DWord"/>, long for
        /// <see cref="TweakRegistryValueKind.QWord"/>, string for String/ExpandString, string[]
        /// for MultiString, byte[] for Binary, null for <see cref="TweakRegistryValueKind.None"/>.
        /// </summary>
        public object? ToRuntimeValue() => Kind switch
        {
            TweakRegistryValueKind.String or TweakRegistryValueKind.ExpandString => StringValue,
            TweakRegistryValueKind.DWord => NumberValue.HasValue ? (object)(int)NumberValue.Value : null,
            TweakRegistryValueKind.QWord => NumberValue,
            TweakRegistryValueKind.MultiString => MultiStringValue,
            TweakRegistryValueKind.Binary => BinaryValueBase64 is null ? null : Convert.FromBase64String(BinaryValueBase64),
            _ => null,
        };

        public static RegistryTweakSnapshot Capture(RegistryReadResult read)
        {
            // An absent value is recorded with kind None and no data. Revert then deletes the
            // value instead of writing one.
            if (!read.Found)
            {
                return new RegistryTweakSnapshot(
                    WasPresent: false,
                    Kind: TweakRegistryValueKind.None,
                    StringValue: null,
                    NumberValue: null,
                    MultiStringValue: null,
                    BinaryValueBase64: null);
            }

            // DWord and QWord share NumberValue as a long, and ToRuntimeValue casts a DWord back
            // to int. Binary data is kept as base64, e.g. bytes 1, 2, 3 become "AQID". A null read
            // value or an unlisted kind is recorded as present with no data. ToRuntimeValue then
            // returns null, so Revert reports a failed restore instead of writing.
            return read.Kind switch
            {
                TweakRegistryValueKind.String or TweakRegistryValueKind.ExpandString
                    => new RegistryTweakSnapshot(true, read.Kind, read.Value as string, null, null, null),
                TweakRegistryValueKind.DWord or TweakRegistryValueKind.QWord
                    => new RegistryTweakSnapshot(true, read.Kind, null,
                        read.Value is null ? null : Convert.ToInt64(read.Value), null, null),
                TweakRegistryValueKind.MultiString
                    => new RegistryTweakSnapshot(true, read.Kind, null, null, read.Value as string[], null),
                TweakRegistryValueKind.Binary
                    => new RegistryTweakSnapshot(true, read.Kind, null, null, null,
                        read.Value is byte[] bytes ? Convert.ToBase64String(bytes) : null),
                _ => new RegistryTweakSnapshot(true, read.Kind, null, null, null, null),
            };
        }
    }
}
