namespace Dravonor.Ssh;

/// <summary>
/// A bounded, safe tree enumeration for streaming a remote directory locally as a
/// deterministic ZIP. It only lists remote data and never modifies it.
/// </summary>
public sealed class DirectoryDownloadPlan {
    public const int MaximumEntries = 256;
    public const int MaximumDepth = 16;
    public const long MaximumBytes = 256L * 1024 * 1024;

    public RemoteFile Root { get; }
    public IReadOnlyList<RemoteFile> Entries { get; }
    public long TotalBytes { get; }

    private DirectoryDownloadPlan(RemoteFile root, RemoteFile[] entries, long bytes) {
        Root = root;
        Entries = Array.AsReadOnly(entries);
        TotalBytes = bytes;
    }

    /// <summary>
    /// This maps an entry to a path relative to the root's own name. For example, with root
    /// /srv/data, the entry /srv/data/a/b becomes "data/a/b", with a trailing "/" for directories.
    /// </summary>
    public string ArchivePath(RemoteFile entry) =>
        Root.Name + entry.FullPath[Root.FullPath.Length..]
        + (entry.IsDirectory ? "/" : "");

    public static async Task<DirectoryDownloadPlan> BuildAsync(
        RemoteFile root,
        Func<string, CancellationToken, Task<IReadOnlyList<RemoteFile>>> list,
        CancellationToken ct = default) {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(list);
        // The last segment of FullPath must equal Name. This ties the reviewed label to the path
        // that is actually enumerated.
        if (!root.IsDirectory || root.IsSymbolicLink || root.IsRegularFile
            || !Dravonor.Core.LocalDownloadName.IsValid(root.Name)
            || !Dravonor.Core.RemoteDirectoryNavigation.IsCanonicalPath(root.FullPath)
            || root.FullPath == "/"
            || root.FullPath[(root.FullPath.LastIndexOf('/') + 1)..] != root.Name) {
            throw new IOException("Select a real directory with a Windows-safe name; symbolic links are not supported.");
        }
        // Re-enumerate the parent after the user's review. A directory can be
        // replaced by a link between its listing and action click, or moved under
        // a symlinked ancestor; accepting the captured row unchecked would make
        // the dialog's absolute target point at a different object.
        ct.ThrowIfCancellationRequested();
        var parent = Dravonor.Core.RemoteDirectoryNavigation.Parent(root.FullPath);
        var current = (await list(parent, ct).ConfigureAwait(false))
            .SingleOrDefault(e => e.FullPath == root.FullPath);
        // Record equality compares every captured field, so any change to the root's metadata also
        // fails this check.
        if (current != root)
            throw new IOException("The selected folder changed. Refresh and review again.");
        var entries = new List<RemoteFile> { root };
        var bytes = 0L;
        var pending = new Queue<(RemoteFile Dir, int Depth)>();
        pending.Enqueue((root, 0));
        // The queue gives breadth-first order. The entry cap is checked before each add, so the
        // total, including the root, never exceeds 256.
        while (pending.TryDequeue(out var next)) {
            ct.ThrowIfCancellationRequested();
            // The set is rebuilt per directory and compares case-insensitively. Siblings that
            // differ only in case would overwrite each other on Windows, so they are rejected.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Ordinal, not culture, ordering keeps name planning deterministic
            // across runtimes and locales.
            foreach (var child in (await list(next.Dir.FullPath, ct).ConfigureAwait(false))
                .OrderBy(e => e.Name, StringComparer.Ordinal)) {
                ct.ThrowIfCancellationRequested();
                if (entries.Count >= MaximumEntries )
                    throw new IOException("Archive exceeds the 256-entry limit (including directories).");
                if (!Dravonor.Core.LocalDownloadName.IsValid(child.Name) || !names.Add(child.Name)
                    || child.FullPath != next.Dir.FullPath + "/" + child.Name
                    || child.FullPath.Length > 1024
                    || child.IsSymbolicLink || child.IsDirectory == child.IsRegularFile
                    || child.Length < 0)
                    throw new IOException("Archive contains unsafe/colliding names, symbolic links, special files or invalid metadata. Nothing was downloaded.");
                if (next.Depth + 1 > MaximumDepth)
                    throw new IOException("Archive exceeds the 16-level depth limit.");
                if (child.IsRegularFile) {
                    // Subtracting from the limit instead of adding to the running total keeps the
                    // comparison free of overflow.
                    if (child.Length > MaximumBytes - bytes)
                        throw new IOException("Archive exceeds the 256 MiB source-data limit.");
                    bytes += child.Length;
                }
                entries.Add(child);
                if (child.IsDirectory) pending.Enqueue((child, next.Depth + 1));
            }
        }
        return new DirectoryDownloadPlan(root, entries.ToArray(), bytes);
    }
}
