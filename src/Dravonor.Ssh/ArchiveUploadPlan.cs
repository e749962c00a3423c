/*
 * Builds an in-memory upload plan from a ZIP stream by copying the stream into a capped buffer,
 * opening it with ZipArchive and checking every entry's name, attributes and nesting. It then
 * decompresses each entry against the remaining size budget and verifies its CRC32. Folders
 * implied by nested paths are added as directory entries. Entries are sorted so that parents come
 * before children. File bytes are held in memory and returned later through Open.
 */
using System.IO.Compression;

namespace Dravonor.Ssh;

/// <summary>One validated entry in a local ZIP upload plan.</summary>
public sealed record ArchiveUploadEntry(string Path, bool IsDirectory, long Length);

/// <summary>
/// Validates and snapshots a local ZIP. Every entry is fully decompressed and
/// verified against its central directory length and CRC32 before a remote
/// extraction can begin.
/// </summary>
public sealed class ArchiveUploadPlan {
    public const int MaximumEntries = 256;
    public const int MaximumDepth = 16;
    /// <summary>
    /// MaximumBytes caps the total expanded size of all entries, while MaximumArchiveBytes caps the
    /// compressed input stream.
    /// </summary>
    public const long MaximumBytes = 64L * 1024 * 1024;
    public const int MaximumArchiveBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Keyed by exact file path with ordinal comparison; directories have no key here.
    /// </summary>
    private readonly Dictionary<string, byte[]> contents;

    public IReadOnlyList<ArchiveUploadEntry> Entries { get; }
    public long TotalBytes { get; }

    private ArchiveUploadPlan(
        ArchiveUploadEntry[] entries,
        Dictionary<string, byte[]> contents,
        long total) {
        Entries = Array.AsReadOnly(entries);
        this.contents = contents;
        TotalBytes = total;
    }

    internal Stream Open(string path) {
        // Each call returns a new read-only stream at position 0 over the stored bytes. A
        // directory or unknown path makes the dictionary indexer throw KeyNotFoundException.
        return new MemoryStream(contents[path], writable: false);
    }

    public static async Task<ArchiveUploadPlan> BuildAsync(
        Stream source,
        CancellationToken ct = default) {
        ArgumentNullException.ThrowIfNull(source);
        using var snapshot = new MemoryStream();
        var buffer = new byte[64 * 1024];
        while (true) {
            var r = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (r == 0) break;
            // The check runs before the write, so the snapshot never grows past 16 MiB.
            if (snapshot.Length + r > MaximumArchiveBytes)
                throw new IOException("ZIP exceeds the 16 MiB compressed limit.");
            snapshot.Write(buffer, 0, r);
        }
        snapshot.Position = 0;
        // The archive reads the capped snapshot rather than the caller's stream.
        using var zip = new ZipArchive(snapshot, ZipArchiveMode.Read, true);
        if (zip.Entries.Count > MaximumEntries || zip.Entries.Count == 0)
            throw new IOException("Choose a nonempty ZIP with at most 256 entries.");
        // Keys are compared case-insensitively, so "A/x" and "a/x" collide. The existing.Path check below
        // then rejects any case-variant spelling of a path that is already recorded.
        var entries = new Dictionary<string, ArchiveUploadEntry>(
            StringComparer.OrdinalIgnoreCase);
        var explicitNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var contents = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        long total = 0;
        foreach (var item in zip.Entries) {
            ct.ThrowIfCancellationRequested();
            var directory = item.FullName.EndsWith('/');
            var path = directory ? item.FullName[..^1] : item.FullName;
            var parts = path.Split('/');
            // The upper 16 bits hold a Unix mode. Its type field must be absent, 0x4000 for a
            // folder entry or 0x8000 for a file entry.
            var mode = (uint)(item.ExternalAttributes >>> 16) & 0xF000;
            if (path.Length > 1024 || parts.Length > MaximumDepth
                || parts.Any(part => !Dravonor.Core.LocalDownloadName.IsValid(part))
                || (mode != 0 && mode != (directory ? 0x4000u : 0x8000u))
                || (item.ExternalAttributes & 0x440) != 0
                || (!directory && (item.ExternalAttributes & 0x10) != 0)
                || !explicitNames.Add(path)) {
                throw new IOException("ZIP contains unsafe paths, duplicate/colliding names, links or special files.");
            }
            // Each path prefix is recorded. For "a/b/c.txt", "a" and "a/b" become directories and
            // the full path becomes a file. A prefix that is already recorded must match its
            // stored spelling exactly, be a directory and be used as a directory here. Implicit
            // folders count toward the 256-entry limit.
            for (var i = 1; i <= parts.Length; i++) {
                var parent = string.Join('/', parts.Take(i));
                var implicitDirectory = i < parts.Length || directory;
                if (entries.TryGetValue(parent, out var existing)) {
                    if (existing.Path != parent || !existing.IsDirectory || !implicitDirectory)
                        throw new IOException("ZIP contains colliding paths or a file used as a directory.");
                    continue;
                }
                if (entries.Count == MaximumEntries)
                    throw new IOException("ZIP exceeds 256 entries including implicit folders.");
                entries.Add(parent, new ArchiveUploadEntry(
                    parent, implicitDirectory, implicitDirectory ? 0 : item.Length));
            }
            // Subtracting from MaximumBytes avoids overflow. Math.Max prevents division by zero.
            // For example, a 2 MiB entry stored in 1 KiB has a ratio of 2048, which is over 1000,
            // so it is rejected.
            if (item.Length < 0 || item.Length > MaximumBytes - total
                || (directory && item.Length != 0)
                || (item.Length > 1024 * 1024
                    && item.Length / Math.Max(1L, item.CompressedLength) > 1000))
                throw new IOException("ZIP exceeds the 64 MiB expanded limit or allowed compression ratio, or contains invalid directory data.");
            using var input = item.Open();
            using var output = new MemoryStream();
            uint crc = 0xffffffff;
            while (true) {
                var r = await input.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (r == 0) break;
                // Decompressed output may not exceed the declared length, which was already
                // budgeted above.
                if (output.Length + r > item.Length || total + r > MaximumBytes)
                    throw new IOException("ZIP expanded data exceeds its reviewed size.");
                for (var i = 0; i < r; i++)
                    crc = (crc >> 8) ^ CrcTable[(int)((crc ^ buffer[i]) & 0xff)];
                output.Write(buffer, 0, r);
                total += r;
            }
            // The final inversion completes the CRC.
            if (output.Length != item.Length || ~crc != item.Crc32)
                throw new IOException("ZIP contains truncated or corrupt data.");
            if (!directory) contents.Add(path, output.ToArray());
        }
        ct.ThrowIfCancellationRequested();
        // Sorting by slash count and then by ordinal path puts every folder before its contents.
        return new ArchiveUploadPlan(entries.Values
            .OrderBy(e => e.Path.Count(c => c == '/'))
            .ThenBy(e => e.Path, StringComparer.Ordinal)
            .ToArray(), contents, total);
    }

    /// <summary>
    /// A 256-entry lookup table for the byte-at-a-time CRC computed above.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256)
        .Select(value => {
            var c = (uint)value;
            for (var i = 0; i < 8; i++)
                c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();
}
