/*
 * Proves that the local file's first reviewedLocalLength bytes match the remote stream, chunk by
 * chunk, then calls verifyUnchanged and appends the rest of the remote file up to remoteLength.
 * The local stream is rewound, but the remote stream is read from its current position, so it must
 * start at the file's beginning. Local ends up positioned after the prefix, so the later writes
 * append.
 */
namespace Dravonor.Ssh;

/// <summary>
/// Continues a partial download only after the local part proves to be the remote file's prefix.
/// </summary>
internal static class VerifiedResumeDownload
{
    public static async Task CopyAsync(Stream remote, Stream local, long remoteLength, long reviewedLocalLength,
        Func<CancellationToken, Task> verifyUnchanged, IProgress<long>? progress, CancellationToken ct)
    {
        if (local.Length != reviewedLocalLength || reviewedLocalLength > remoteLength)
            throw new IOException("The local file changed since the review or is longer than the remote file.");
        // Exceptions from the progress handler are swallowed, so they cannot stop the copy.
        void report(long count) { try { progress?.Report(count); } catch { } }
        var remoteBuffer = new byte[65536];
        var localBuffer = new byte[65536];
        local.Position = 0;
        long position = 0;
        while (position < reviewedLocalLength)
        {
            // For a 100000-byte prefix, the chunks are 65536 and then 34464 bytes.
            var want = (int)Math.Min(remoteBuffer.Length, reviewedLocalLength - position);
            await local.ReadExactlyAsync(localBuffer.AsMemory(0, want), ct).ConfigureAwait(false);
            // With throwOnEndOfStream false, a remote file shorter than the prefix gives a short
            // read and the mismatch error instead of EndOfStreamException.
            var read = await remote.ReadAtLeastAsync(remoteBuffer.AsMemory(0, want), want, false, ct)
                .ConfigureAwait(false);
            if (read != want || !remoteBuffer.AsSpan(0, want).SequenceEqual(localBuffer.AsSpan(0, want)))
                throw new IOException("The local file is not the start of the remote file. Download it again.");
            position += want;
            report(position);
        }
        // The remote record is checked again between the comparison and the append.
        await verifyUnchanged(ct).ConfigureAwait(false);
        while (position < remoteLength)
        {
            var read = await remote.ReadAsync(remoteBuffer.AsMemory(0,
                (int)Math.Min(remoteBuffer.Length, remoteLength - position)), ct).ConfigureAwait(false);
            if (read == 0) throw new IOException("Remote file shrank during download.");
            await local.WriteAsync(remoteBuffer.AsMemory(0, read), ct).ConfigureAwait(false);
            position += read;
            report(position);
        }
        // A one-byte probe past the reviewed length detects growth; the extra byte is never written.
        if (await remote.ReadAsync(remoteBuffer.AsMemory(0, 1), ct).ConfigureAwait(false) != 0)
            throw new IOException("Remote file grew during download; stopped at its reviewed length.");
        await local.FlushAsync(ct).ConfigureAwait(false);
    }
}
