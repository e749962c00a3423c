using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Dravonor.Core;

public sealed class OfflineVaultCache
{
    private readonly string directory;
    private readonly Action<string> deleteTemporary;
    private readonly SemaphoreSlim gate = new(1, 1);
    public const int MaximumBytes = 16 * 1024 * 1024;
    public OfflineVaultCache(string directory) : this(directory, File.Delete) { }
    internal OfflineVaultCache(string directory, Action<string> deleteTemporary)
    {
        this.directory = directory;
        this.deleteTemporary = deleteTemporary;
    }
    private string FilePath => Path.Combine(directory, "offline-vault.json");
    public static string Scope(Uri endpoint, Guid workspaceId) => HostNavigationState.ScopeKey(endpoint, workspaceId);
    public async Task WriteAsync(Uri endpoint, Guid workspaceId, VaultSnapshot snapshot,
                                 CancellationToken ct = default)
    {
        // Revision 0 or a missing envelope marks a vault that was never initialized on the server,
        // and it is not worth caching.
        if (snapshot.Revision < 1 || snapshot.Envelope is null)
            throw new ArgumentException("Only an initialized server snapshot can be cached.");
        var cached = new OfflineVaultSnapshot(1,
            Scope(endpoint, workspaceId), workspaceId, snapshot.Revision, DateTimeOffset.UtcNow,
            snapshot.Envelope);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(cached);
        if (bytes.Length > MaximumBytes)
            throw new ArgumentException("The encrypted snapshot exceeds the offline cache limit.");
        await gate.WaitAsync(ct);
        string? temporary = null;
        try
        {
            Directory.CreateDirectory(directory);
            temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                                                     FileShare.None, 4096, FileOptions.WriteThrough |
                                                     FileOptions.Asynchronous))
            {
                await stream.WriteAsync(bytes, ct);
                await stream.FlushAsync(ct);
            }
            // Cancellation is checked after the temporary file is complete but before the move, so
            // a cancelled write never replaces the existing cache.
            ct.ThrowIfCancellationRequested();
            // The rename replaces the cache in one step, so readers see either the old file or the
            // complete new one, never a partial write.
            File.Move(temporary, FilePath, overwrite: true);
            // Clearing the name tells the finally block that the file was moved and must not be
            // deleted.
            temporary = null;
        }
        finally
        {
            // The nested finally releases the gate and wipes the serialized buffer even if
            // deleting the leftover temporary file throws.
            try { if (temporary is not null) deleteTemporary(temporary); }
            finally
            {
                gate.Release();
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            }
        }
    }
    public async Task<OfflineVaultSnapshot?> ReadAsync(Uri endpoint, Guid workspaceId,
                                                       CancellationToken ct = default)
    {
        var scope = Scope(endpoint, workspaceId);
        await gate.WaitAsync(ct);
        try
        {
            if (!File.Exists(FilePath)) return null;
            await using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read,
                                                    FileShare.Read, 4096, FileOptions.Asynchronous);
            if (stream.Length is < 1 or > MaximumBytes)
                throw new InvalidDataException("Invalid offline snapshot size.");
            var bytes = new byte[(int)stream.Length];
            await stream.ReadExactlyAsync(bytes, ct);
            // A byte beyond the length measured earlier means the file grew during the read, so
            // the content is rejected.
            if (stream.ReadByte() is not -1)
                throw new InvalidDataException("Offline snapshot changed while reading.");
            var cached = JsonSerializer.Deserialize<OfflineVaultSnapshot>(bytes, new JsonSerializerOptions
            {
                MaxDepth = 8
            });
            // Scope and workspace id must both match, so a cache written for one endpoint or vault
            // is never returned for another.
            if (cached is null || cached.Version != 1 ||
                cached.Scope != scope || cached.WorkspaceId != workspaceId ||
                cached.Revision < 1 || cached.Envelope is null)
                throw new InvalidDataException("Offline snapshot belongs to another server/vault or has invalid metadata.");
            return cached;
        }
        finally { gate.Release(); }
    }
    public async Task DeleteAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try { File.Delete(FilePath); }
        finally { gate.Release(); }
    }
}

public static class OpenSshConfigImport
{
    public const int MaximumBytes = 1024 * 1024;
    public const int MaximumHosts = 1000;
    public static async Task<string> ReadAsync(Stream source, CancellationToken ct = default)
    {
        try { return await CsvHostImport.ReadAsync(source, ct).ConfigureAwait(false); }
        catch (ArgumentException exception) { throw new ArgumentException(exception.Message.Replace("CSV", "OpenSSH config")); }
    }
    public static CsvHostImportPlan CreatePlan(Workspace workspace, string config)
    {
        ArgumentNullException.ThrowIfNull(workspace); ArgumentNullException.ThrowIfNull(config);
        workspace.Validate();
        if (Encoding.UTF8.GetByteCount(config) > MaximumBytes) throw new ArgumentException("OpenSSH config import is limited to 1 MiB.");
        var entries = new List<Entry>();
        var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Entry? current = null;
        var sourceLines = config.TrimStart('\uFEFF').Replace("\r\n", "\n").Split('\n');
        for (var lineIndex = 0; lineIndex < sourceLines.Length; lineIndex++)
        {
            var line = sourceLines[lineIndex].Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.Any(c => char.IsControl(c) && c != '\t')) throw Invalid(lineIndex);
            var split = line.IndexOfAny([' ', '\t', '=']);
            var keyword = (split < 0 ? line : line[..split]).ToLowerInvariant();
            var value = split < 0 ? "" : line[split..].Trim();
            if (value.StartsWith('=')) value = value[1..].Trim();
            // Include and Match can pull in or condition other options, so the whole import is
            // refused rather than partly applied.
            if (keyword is "include" or "match") throw new ArgumentException($"Line {lineIndex + 1}: Include and Match are not supported; no hosts imported.");
            if (keyword == "host")
            {
                // One block per alias keeps each alias linked to a single set of options; the
                // ignore-case set makes "Web" and "web" count as duplicates.
                if (!Literal(value) || value.Length > 100 || !aliases.Add(value))
                    throw new ArgumentException($"Line {lineIndex + 1}: use one unique literal Host alias per block; patterns, multiple aliases and repeated aliases are unsupported.");
                if (entries.Count == MaximumHosts) throw new ArgumentException("OpenSSH config import is limited to 1,000 hosts.");
                entries.Add(current = new Entry(lineIndex + 1, value));
                continue;
            }
            // Options before the first Host block would apply to every host, so they are rejected
            // instead of being ignored.
            if (current is null) throw new ArgumentException($"Line {lineIndex + 1}: global options are unsupported; put explicit options in each literal Host block.");
            // An unknown keyword or a repeated HostName, User or Port marks only its own block as
            // unsupported; that block becomes a skipped row and the import goes on.
            if (keyword is not ("hostname" or "user" or "port")) current.Unsupported = true;
            else if (!current.Options.TryAdd(keyword, value)) current.Unsupported = true;
        }
        if (entries.Count == 0) throw new ArgumentException("The config contains no literal Host blocks.");
        var add = new List<Host>(); var rows = new List<CsvHostImportRow>();
        foreach (var entry in entries)
        {
            // Without HostName the alias is used as the address, following the usual OpenSSH
            // default; without Port, 22 is used.
            var address = entry.Options.GetValueOrDefault("hostname", entry.Alias);
            var username = entry.Options.GetValueOrDefault("user", "");
            var portText = entry.Options.GetValueOrDefault("port", "22");
            if (entry.Unsupported || !Literal(address) || address.Length > 253 || Uri.CheckHostName(address) == UriHostNameType.Unknown ||
                !Literal(username) || username.Length > 200 || !int.TryParse(portText, NumberStyles.None,
                CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
            { rows.Add(new(entry.Line, entry.Alias, "", 0, "", ConnectionProtocol.Ssh, "", "Skipped: unsupported/duplicate option, missing explicit User or invalid value. Only HostName, User and Port are supported.", false)); continue; }
            // Added hosts are checked along with existing ones, so two blocks for the same
            // endpoint in one file import only once.
            var duplicate = workspace.Hosts.Concat(add).Any(h => (h.GroupId is null && h.Name == entry.Alias) || (h.Protocol == ConnectionProtocol.Ssh && h.Port == port && h.Username == username && string.Equals(h.Address, address, StringComparison.OrdinalIgnoreCase)));
            rows.Add(new(entry.Line, entry.Alias, address, port, username, ConnectionProtocol.Ssh, "", duplicate ? "Skipped: endpoint/username or root host name already exists." : "Add host (no credential or trusted key)", !duplicate));
            if (!duplicate) add.Add(new(Guid.NewGuid(), entry.Alias, address, port, username, ConnectionProtocol.Ssh, null, null, null, null));
        }
        // The plan is applied before it is returned, so the caller gets an already updated
        // workspace together with the row report.
        var plan = new CsvHostImportPlan(workspace, [], add.ToArray(), rows.ToArray()); plan.Apply(workspace); return plan;
    }
    private static bool Literal(string value) => value.Length > 0 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '@' or '_');
    private static ArgumentException Invalid(int line) => new($"Line {line + 1}: unsupported control character.");
    private sealed class Entry(int line, string alias)
    {
        public int Line { get; } = line; public string Alias { get; } = alias;
        public Dictionary<string, string> Options { get; } = new(StringComparer.OrdinalIgnoreCase);
        public bool Unsupported { get; set; }
    }
}

public static class RdpPasswordSave
{
    public static Workspace Apply(Workspace workspace, Host expectedHost, Credential password)
    {
        // Comparing the whole record detects any change to the host since the user reviewed it,
        // not only a change of id.
        if (expectedHost.Protocol != ConnectionProtocol.Rdp || expectedHost.CredentialId is not null ||
            !workspace.Hosts.Any(host => host == expectedHost))
            throw new ArgumentException("The RDP host changed or already has a credential. Review its settings again.");
        password.Validate();
        // Requiring a new credential id means an existing credential is never replaced through
        // this path.
        if (password.Kind != CredentialKind.Password || workspace.Credentials.Any(item => item.Id == password.Id))
            throw new ArgumentException("Save a new password credential without replacing an existing credential.");
        var updated = workspace with
        {
            Hosts = workspace.Hosts.Select(host => host.Id == expectedHost.Id
                ? host with { CredentialId = password.Id } : host).ToArray(),
            Credentials = [.. workspace.Credentials, password]
        };
        // The combined workspace is validated again because the host now refers to the new
        // credential.
        updated.Validate();
        return updated;
    }
}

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
        // Each Commit or Clear bumps the revision, so a request issued before either one is
        // rejected rather than overwriting newer navigation.
        if (!ReferenceEquals(request.Owner, this) || request.Revision != revision)
            throw new InvalidOperationException("Directory navigation changed before the listing completed.");
        if (!IsCanonicalPath(canonicalPath))
            throw new ArgumentException("The server did not report a valid canonical directory path.");
        // A Back or Forward request only moves the index when the server confirms the same path;
        // if it resolves elsewhere, the result is treated as a new visit and forward history is
        // discarded.
        if (request.Index is { } existing && canonicalPath == history[existing]) index = existing;
        else if (canonicalPath != Current)
        {
            // Everything after the current index is dropped before appending, as in browser
            // history; with index -1 this removes the whole list.
            history.RemoveRange(index + 1, history.Count - index - 1);
            history.Add(canonicalPath);
            // Trimming the oldest entry keeps the index valid because it is reset to the last
            // element right after.
            if (history.Count > MaximumHistory) history.RemoveAt(0);
            index = history.Count - 1;
        }
        revision++;
    }
    public void ToggleBookmark()
    {
        var path = Current ?? throw new InvalidOperationException("Open a directory first.");
        if (bookmarks.Remove(path)) return;
        // Removing an existing bookmark is checked first, so a full list can still be toggled off.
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
        var index = path.LastIndexOf('/');
        // For "/a" the last slash is at 0, so the parent is "/"; for "/a/b" it is "/a".
        return index <= 0 ? "/" : path[..index];
    }
}

public sealed record RemoteTextPreview(string Text, bool IsTruncated, bool IsBinary, int BytesRead)
{
    public const int MaximumBytes = 65_536;
    public static async Task<RemoteTextPreview> ReadAsync(Stream source, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (!source.CanRead) throw new ArgumentException("A readable source is required.", nameof(source));
        // One byte beyond the limit is read only to tell whether the source is longer, which sets
        // IsTruncated.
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
        // A UTF-8 byte order mark is skipped and left out of the preview text.
        var offset = bytes.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? 3 : 0;
        var builder = new StringBuilder(available);
        while (offset < available)
        {
            var status = Rune.DecodeFromUtf8(bytes[offset..available], out var rune, out var consumed);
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
