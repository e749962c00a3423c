/*
 * Reads up to 65,537 bytes from a stream and decodes the first 65,536 as UTF-8 into a preview.
 * ReadAsync fills the buffer until the stream ends or the buffer is full; Decode skips a leading
 * byte order mark and returns empty binary output on invalid UTF-8 or on control characters other
 * than tab, line feed and carriage return.
 */
using System.Globalization;
using System.Text;

namespace Dravonor.Core;

public sealed record RemoteTextPreview(string Text, bool IsTruncated, bool IsBinary, int BytesRead)
{
    public const int MaximumBytes = 65_536;
    public static async Task<RemoteTextPreview> ReadAsync(Stream source, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (!source.CanRead) throw new ArgumentException("A readable source is required.", nameof(source));
        // The extra byte only shows whether the source runs past the limit; it is never added to
        // the text.
        var bytes = new byte[MaximumBytes + 1]; var count = 0;
        while (count < bytes.Length)
        {
            ct.ThrowIfCancellationRequested();
            var read = await source.ReadAsync(bytes.AsMemory(count), ct).ConfigureAwait(false);
            if (read == 0) break;
            count += read;
        }
        ct.ThrowIfCancellationRequested();
        return Decode(bytes.AsSpan(0, count));
    }
    private static RemoteTextPreview Decode(ReadOnlySpan<byte> bytes)
    {
        var truncated = bytes.Length > MaximumBytes;
        var available = Math.Min(bytes.Length, MaximumBytes);
        var offset = bytes.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? 3 : 0;
        var builder = new StringBuilder(available);
        while (offset < available)
        {
            var status = Rune.DecodeFromUtf8(bytes[offset..available], out var rune, out var consumed);
            // A character cut off by the limit ends the text instead of marking it binary, unless
            // the bytes beyond show it is invalid.
            if (status == System.Buffers.OperationStatus.NeedMoreData && truncated &&
                Rune.DecodeFromUtf8(bytes[offset..], out _, out _) != System.Buffers.OperationStatus.InvalidData) break;
            if (status != System.Buffers.OperationStatus.Done ||
                (Rune.GetUnicodeCategory(rune) == UnicodeCategory.Control && rune.Value is not (9 or 10 or 13)))
                return new(string.Empty, truncated, true, bytes.Length);
            builder.Append(rune.ToString());
            offset += consumed;
        }
        return new(builder.ToString(), truncated, false, bytes.Length);
    }
}
