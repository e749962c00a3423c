using System.Text;

namespace Dravonor.Core;

/// <summary>
/// Saves captured terminal text to a stream the caller owns.
/// </summary>
public static class TerminalTranscript
{
    const int ChunkCharacters = 16 * 1024;

    /// <summary>
    /// Writes UTF-8 without a byte order mark, one chunk at a time so cancellation is seen between
    /// chunks, then flushes. The destination stays open.
    /// </summary>
    public static async Task WriteAsync(string text, Stream destination, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(destination);
        // The writer's encoder carries a surrogate pair split across two chunks.
        await using var writer = new StreamWriter(destination, new UTF8Encoding(false), ChunkCharacters, leaveOpen: true);
        for (var start = 0; start < text.Length; start += ChunkCharacters)
        {
            ct.ThrowIfCancellationRequested();
            await writer.WriteAsync(text.AsMemory(start, Math.Min(ChunkCharacters, text.Length - start)), ct);
        }
        await writer.FlushAsync(ct);
    }
}
