/*
 * Tracks browser-style remote directory history and temporary bookmarks in two steps. Visit, Back,
 * Forward and Up only build a Request, and Commit records the canonical path the server reported
 * once the listing succeeds. Each Request captures the revision, which every Commit and Clear
 * increments, so once one request commits, every request created before it is refused.
 */
namespace Dravonor.Core;

public sealed class RemoteDirectoryNavigation
{
    public const int MaximumHistory = 64;
    public const int MaximumBookmarks = 16;
    private readonly List<string> history = [];
    private readonly List<string> bookmarks = [];
    private int index = -1;
    private long revision;
    public sealed class Request
    {
        internal readonly RemoteDirectoryNavigation Owner;
        internal readonly long Revision;
        internal readonly int? Index;
        public string Path { get; }
        internal Request(RemoteDirectoryNavigation owner, string path, int? index)
        {
            Owner = owner; Revision = owner.revision; Path = path; Index = index;
        }
    }
    public string? Current => index < 0 ? null : history[index];
    public bool CanBack => index > 0;
    public bool CanForward => index >= 0 && index < history.Count - 1;
    public IReadOnlyList<string> Bookmarks => bookmarks.AsReadOnly();
    public IReadOnlyList<string> History => history.AsReadOnly();
    public Request Visit(string path)
    {
        if (!ValidRequestPath(path))
            throw new ArgumentException("Enter an absolute remote directory path of at most 4,096 characters without controls.");
        return new Request(this, path, null);
    }
    public Request Back() { if (!CanBack) throw new InvalidOperationException("No previous directory."); return new Request(this, history[index - 1], index - 1); }
    public Request Forward() { if (!CanForward) throw new InvalidOperationException("No next directory."); return new Request(this, history[index + 1], index + 1); }
    public Request Up() => Visit(Parent(Current ?? throw new InvalidOperationException("Open a directory first.")));
    public void Commit(Request request, string canonicalPath)
    {
        if (!ReferenceEquals(request.Owner, this) || request.Revision != revision)
            throw new InvalidOperationException("Directory navigation changed before the listing completed.");
        if (!IsCanonicalPath(canonicalPath))
            throw new ArgumentException("The server did not report a valid canonical directory path.");
        // A Back or Forward request that lands where expected only moves the index. Any other new
        // path drops the forward entries and is appended, and a revisit of Current leaves history
        // unchanged.
        if (request.Index is { } existing && canonicalPath == history[existing]) index = existing;
        else if (canonicalPath != Current)
        {
            history.RemoveRange(index + 1, history.Count - index - 1);
            history.Add(canonicalPath);
            // Past 64 entries the oldest is dropped, and index still ends on the last entry.
            if (history.Count > MaximumHistory) history.RemoveAt(0);
            index = history.Count - 1;
        }
        // The revision is incremented even when history did not change, so every other pending
        // request becomes stale.
        revision++;
    }
    public void ToggleBookmark()
    {
        var path = Current ?? throw new InvalidOperationException("Open a directory first.");
        if (bookmarks.Remove(path)) return;
        if (bookmarks.Count == MaximumBookmarks) throw new InvalidOperationException("At most 16 temporary folder bookmarks are allowed. Remove one before adding another.");
        bookmarks.Add(path);
    }
    public void ClearBookmarks() => bookmarks.Clear();
    public void Clear() { history.Clear(); bookmarks.Clear(); index = -1; revision++; }
    public static bool ValidRequestPath(string? path)
        => path is { Length: > 0 and <= 4096 } && path[0] == '/' && !path.Any(char.IsControl);
    public static bool IsCanonicalPath(string? path)
        => ValidRequestPath(path) && (path == "/" || path![1..].Split('/').All(segment =>
            segment.Length > 0 && segment is not "." and not ".."));
    public static string Parent(string path)
    {
        if (!IsCanonicalPath(path)) throw new ArgumentException("A canonical directory is required.");
        // For '/a/b' the last slash is at 2, giving '/a'. For '/a' and '/' it is at 0, giving '/'.
        var index = path.LastIndexOf('/');
        return index <= 0 ? "/" : path[..index];
    }
}
