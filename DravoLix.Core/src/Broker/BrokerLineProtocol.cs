/*
 * Frames text messages as UTF-8 lines, each ended by one newline byte. Encode appends the newline,
 * and ReadLineAsync reads until a newline, the end of the stream or a byte limit. The default
 * limit is 64 KiB, and MaxReplyBytes is a separate 1 MiB limit that callers can pass to the
 * overload.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DravoLix.Core.Broker;

public static class BrokerLineProtocol
{
    public const int MaxLineBytes = 64 * 1024;
    public const int MaxReplyBytes = 1024 * 1024;
    private const byte Newline = (byte)'\n';

    public static Task<string?> ReadLineAsync(Stream stream, CancellationToken ct) => ReadLineAsync(stream, MaxLineBytes, ct);

    /// <summary>Reads one newline-terminated line of at most <paramref name="maxBytes"/> bytes; null at the end
    /// of the stream when nothing was read.</summary>
    public static async Task<string?> ReadLineAsync(Stream stream, int maxBytes, CancellationToken ct)
    {
        // Reading one byte at a time consumes nothing past the newline, so the next call starts
        // exactly at the next line.
        var buffer = new byte[maxBytes];
        var length = 0;
        var single = new byte[1];
        while (length < maxBytes)
        {
            var read = await stream.ReadAsync(single.AsMemory(0, 1), ct).ConfigureAwait(false);
            // A final line with no newline is still returned. Null means the stream ended before
            // any byte of a new line.
            if (read == 0) return length == 0 ? null : Encoding.UTF8.GetString(buffer, 0, length);
            // The newline is dropped, but a carriage return before it stays in the string.
            if (single[0] == Newline) return Encoding.UTF8.GetString(buffer, 0, length);
            buffer[length++] = single[0];
        }
        // When the limit is reached with no newline, the first maxBytes bytes are returned and the
        // rest stays in the stream. For example, maxBytes 4 with "abcdef\n" yields "abcd" and then
        // "ef".
        return Encoding.UTF8.GetString(buffer, 0, length);
    }

    public static byte[] Encode(string line)
    {
        var payload = Encoding.UTF8.GetBytes(line);
        var framed = new byte[payload.Length + 1];
        Buffer.BlockCopy(payload, 0, framed, 0, payload.Length);
        framed[^1] = Newline;
        return framed;
    }
}
