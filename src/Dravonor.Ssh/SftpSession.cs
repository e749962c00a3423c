/*
 * Wraps one SSH.NET SftpClient as a session in which every file operation goes through RunAsync.
 * RunAsync runs operations one at a time under a semaphore and, on cancellation, disposes the
 * whole client so a blocked call is cut off and the session cannot be used again. Operations on an
 * item chosen earlier take a RemoteFile, or a plan built from listings, and read the parent
 * directory again first, refusing to go on when the fresh listing no longer matches.
 * ReadDirectoryAsync is the shared lister that turns SSH.NET entries into RemoteFile values and
 * caps listings at MaximumDirectoryEntries. It takes no lock itself, so it is only called from
 * inside RunAsync. Transfers copy in 64 KiB chunks and report cumulative byte counts, ignoring any
 * exception thrown by the progress sink.
 */
using System.Globalization;
using Dravonor.Core;
using Renci.SshNet;
using Renci.SshNet.Sftp;
namespace Dravonor.Ssh;
public sealed class SftpSession : IAsyncDisposable
{
    /// <summary>
    /// A listing with more than this many entries, not counting . and .., raises
    /// SftpDirectoryLimitException. The check fires on the 2,001st entry, both in
    /// ReadDirectoryAsync and in the inline scans that look for a single name.
    /// </summary>
    public const int MaximumDirectoryEntries = 2_000;
    private readonly SftpClient client;
    /// <summary>
    /// Held for the whole of each RunAsync call, so only one operation uses the client at a time.
    /// Helpers called inside an operation must not go through RunAsync again, because this
    /// non-reentrant semaphore would make them wait on themselves.
    /// </summary>
    private readonly SemaphoreSlim operations = new(1, 1);
    /// <summary>
    /// Set to 1 once, by DisposeCore through Interlocked.Exchange, and read with Volatile.Read; a
    /// nonzero value means the client has been disposed.
    /// </summary>
    private int disposed;
    public string WorkingDirectory { get; }
    /// <summary>
    /// WorkingDirectory is a snapshot taken at connect time; BrowseDirectoryAsync later changes the
    /// client's directory but never updates this property.
    /// </summary>
    private SftpSession(SftpClient client) { this.client = client; WorkingDirectory = client.WorkingDirectory; }
    /// <summary>
    /// A failure from SftpClientFactory.Create comes out of the awaited task unchanged; only
    /// cancellation takes the disposal path below.
    /// </summary>
    public static async Task<SftpSession> ConnectAsync(Host host, Credential? credential,
        CancellationToken ct = default, SshJumpRoute? jump = null, SshAuthenticationInteraction? interaction = null)
    {
        // The connect runs on a pool thread with no token so it cannot be torn down midway;
        // WaitAsync lets the caller stop waiting, and a connection that still finishes in the
        // background is then disposed.
        var connect = Task.Run(() => new SftpSession(SftpClientFactory.Create(host, credential, jump, interaction)), CancellationToken.None);
        try { await connect.WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            // OnlyOnRanToCompletion keeps the continuation from reading Result when the connect
            // faulted, so only a session that came up after the caller gave up is disposed.
            _ = connect.ContinueWith(done => done.Result.DisposeCore(), TaskContinuationOptions.OnlyOnRanToCompletion);
            throw;
        }
        // The task has already completed here, so Result does not block.
        return connect.Result;
    }
    public Task UploadArchiveAsync(ArchiveUploadPlan plan, string destination,
        IProgress<long>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ValidateEntryPath(destination);
        // The destination must fit in 2,048 characters, and its last segment must pass
        // LocalDownloadName.IsValid; for /srv/out, the segment checked is out.
        if (destination.Length > 2_048 || !LocalDownloadName.IsValid(
            destination[(destination.LastIndexOf('/') + 1)..]))
            throw new ArgumentException("Choose a safe new folder name and a shorter destination path.",
                nameof(destination));
        return RunAsync(async _ =>
        {
            // Walks from the root down to the parent of entry, listing each directory and
            // requiring the next component to appear there as a real directory, not a link. For a
            // parent of /srv/out, it looks up /srv in the listing of / and then /srv/out in the
            // listing of /srv. It runs before every create, so a removed or swapped ancestor stops
            // the upload.
            async Task VerifyAncestors(string entry)
            {
                var prefix = "";
                foreach (var part in RemoteDirectoryNavigation.Parent(entry)
                    .Split('/', StringSplitOptions.RemoveEmptyEntries))
                {
                    var current = prefix;
                    prefix += "/" + part;
                    // current is the directory being listed and prefix the child expected in it;
                    // the empty prefix before the first part stands for the root.
                    RemoteFile ancestor = (await ReadDirectoryAsync(current.Length == 0 ? "/" : current, ct)
                        .ConfigureAwait(false))
                        .SingleOrDefault(e => e.FullPath == prefix);
                    if (ancestor?.IsDirectory != true || ancestor.IsSymbolicLink)
                        throw new IOException("An upload ancestor disappeared, is a link, " +
                            "or is not a directory. Inspect the partial tree.");
                }
            }
            // Ancestors are checked before the destination folder is created; the folder is then
            // made fresh, and every plan entry is written beneath it.
            await VerifyAncestors(destination).ConfigureAwait(false);
            await client.CreateDirectoryAsync(destination, ct).ConfigureAwait(false);
            long bytes = 0;
            // Each entry checks its whole ancestor chain again, including directories made earlier
            // in this loop. plan.Entries must therefore list a directory before anything inside
            // it, or the check throws. This costs one listing per ancestor level for every entry.
            foreach (var entry in plan.Entries)
            {
                ct.ThrowIfCancellationRequested();
                var path = destination + "/" + entry.Path;
                await VerifyAncestors(path).ConfigureAwait(false);
                if (entry.IsDirectory)
                {
                    await client.CreateDirectoryAsync(path, ct).ConfigureAwait(false);
                    continue;
                }
                // CreateNew refuses to replace an existing remote file. Both streams are disposed
                // at the end of each pass because they are declared inside the loop body.
                await using var output = await client.OpenAsync(path, FileMode.CreateNew,
                    FileAccess.Write, ct).ConfigureAwait(false);
                using var input = plan.Open(entry.Path);
                var buffer = new byte[65536]; int read;
                while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    // bytes accumulates across all files, so progress shows the running total for
                    // the whole archive, not per file.
                    bytes += read;
                    try { progress?.Report(bytes); } catch { }
                }
                await output.FlushAsync(ct).ConfigureAwait(false);
            }
            return true;
        }, ct);
    }
    public Task<RemoteDirectorySnapshot> BrowseDirectoryAsync(string path,
        CancellationToken ct = default)
    {
        if (!RemoteDirectoryNavigation.ValidRequestPath(path))
            throw new ArgumentException("An absolute remote directory path is " +
                "required.", nameof(path));
        return RunAsync(async _ =>
        {
            // Changing into the path lets the server resolve it. The client's WorkingDirectory
            // then holds the server's canonical form, which is what gets listed and returned. It
            // also leaves the client in that directory.
            await client.ChangeDirectoryAsync(path, ct).ConfigureAwait(false);
            var canonical = client.WorkingDirectory;
            if (!RemoteDirectoryNavigation.IsCanonicalPath(canonical))
                throw new IOException("Invalid canonical directory from server.");
            var entries = await ReadDirectoryAsync(canonical, ct).ConfigureAwait(false);
            return new RemoteDirectorySnapshot(canonical, entries);
        }, ct);
    }
    /// <summary>
    /// The plan is built with ReadDirectoryAsync as its lister while the semaphore is held, so its
    /// listings are capped and serialized with other operations.
    /// </summary>
    public Task<DirectoryDownloadPlan> ReviewDirectoryDownloadAsync(RemoteFile directory,
        CancellationToken ct = default)
        => RunAsync(_ => DirectoryDownloadPlan.BuildAsync(directory,
            ReadDirectoryAsync, ct), ct);
    public Task DownloadDirectoryArchiveAsync(DirectoryDownloadPlan plan,
        Func<CancellationToken, Task<Stream>> createDestination,
        IProgress<long>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(createDestination);
        return RunAsync(async _ =>
        {
            // The tree is listed again from plan.Root and must match the reviewed entries in the
            // same order before any destination is created, so a changed tree produces no output
            // stream.
            var current = await DirectoryDownloadPlan.BuildAsync(plan.Root,
                ReadDirectoryAsync, ct).ConfigureAwait(false);
            if (!current.Entries.SequenceEqual(plan.Entries))
                throw new IOException("Remote tree changed. Review the archive again.");
            ct.ThrowIfCancellationRequested();
            // From here, the returned stream belongs to this method; the finally block disposes it
            // whether or not the archive completes.
            var destination = await createDestination(ct).ConfigureAwait(false);
            try
            {
                ct.ThrowIfCancellationRequested();
                if (!destination.CanWrite) throw new ArgumentException("Archive destination must be writable.");
                long bytes = 0;
                // leaveOpen is true, so disposing the archive, which writes the zip's central
                // directory, does not close destination; the stream is flushed after the using
                // block and disposed in finally.
                using (var archive = new System.IO.Compression.ZipArchive(
                    destination, System.IO.Compression.ZipArchiveMode.Create, true))
                {
                    foreach (var entry in plan.Entries)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Before each entry is written, the entry and every plan directory that is
                        // it or an ancestor of it are looked up again in their parent's listing
                        // and must still equal the reviewed values. Distinct drops the duplicate
                        // when the entry is itself a directory, matched once by the filter and
                        // once by Append. The slash in the prefix test keeps /data/a from counting
                        // as an ancestor of /data/ab.
                        foreach (var ancestor in plan.Entries
                            .Where(e => e.IsDirectory && (e.FullPath == entry.FullPath ||
                                entry.FullPath.StartsWith(e.FullPath + "/", StringComparison.Ordinal)))
                            .Append(entry).Distinct())
                        {
                            var listing = await ReadDirectoryAsync(
                                RemoteDirectoryNavigation.Parent(ancestor.FullPath), ct)
                                .ConfigureAwait(false);
                            if (listing.SingleOrDefault(e => e.FullPath == ancestor.FullPath) != ancestor)
                                throw new IOException("Remote source changed during archive " +
                                    "download. The archive is incomplete.");
                        }
                        // Entries are stored uncompressed; a directory gets a name-only entry with
                        // no data.
                        var item = archive.CreateEntry(plan.ArchivePath(entry),
                            System.IO.Compression.CompressionLevel.NoCompression);
                        if (entry.IsDirectory) continue;
                        await using var output = item.Open();
                        await using var source = await client.OpenAsync(entry.FullPath,
                            FileMode.Open, FileAccess.Read, ct).ConfigureAwait(false);
                        var buffer = new byte[65536];
                        // Exactly the reviewed length is copied, with each read capped at the
                        // bytes still expected. For a 100,000-byte file, that is one 65,536-byte
                        // read and then reads totalling 34,464.
                        var remaining = entry.Length;
                        while (remaining > 0)
                        {
                            var read = await source.ReadAsync(buffer.AsMemory(0,
                                (int)Math.Min(buffer.Length, remaining)), ct).ConfigureAwait(false);
                            // A zero-byte read before the reviewed length is reached means the
                            // file got shorter.
                            if (read == 0) throw new IOException("Remote file shrank during download.");
                            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                            remaining -= read;
                            bytes += read;
                            try { progress?.Report(bytes); } catch { }
                        }
                        // One more single-byte read must return nothing. Any data here means the
                        // file is longer than reviewed, and the archive holds only the reviewed
                        // bytes.
                        if (await source.ReadAsync(buffer.AsMemory(0, 1), ct)
                            .ConfigureAwait(false) != 0)
                            throw new IOException("Remote file grew during download; archive stopped " +
                                "at its reviewed byte limit.");
                    }
                }
                // Flushing after the archive is disposed pushes out the central directory bytes
                // written at disposal.
                await destination.FlushAsync(ct).ConfigureAwait(false);
                return true;
            }
            finally { if (destination != null) await destination.DisposeAsync(); }
        }, ct);
    }
    /// <summary>
    /// The copy itself is done by VerifiedResumeDownload.CopyAsync. This method checks the request,
    /// opens the remote file and passes VerifyUnchanged along so the helper can check the remote
    /// entry again.
    /// </summary>
    public Task ResumeDownloadAsync(RemoteFile expected, Stream localFile, long reviewedLocalLength,
        IProgress<long>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(localFile);
        ValidateEntryPath(expected.FullPath);
        // Only a regular file of at most 268,435,456 bytes (256 MiB) whose Name matches the last
        // path segment is accepted; a link or directory is refused even when also flagged regular.
        if (!expected.IsRegularFile || expected.IsDirectory || expected.IsSymbolicLink ||
            expected.Name != expected.FullPath[(expected.FullPath.LastIndexOf('/') + 1)..] ||
            expected.Length < 0 || expected.Length > 268_435_456)
            throw new ArgumentException("Choose a regular remote file no larger than 256 MiB.",
                nameof(expected));
        // Lists the parent and requires the entry at the same path to compare equal to expected.
        // It calls ReadDirectoryAsync directly and relies on running inside RunAsync, where the
        // semaphore is already held.
        async Task VerifyUnchanged(CancellationToken token)
        {
            var listing = await ReadDirectoryAsync(RemoteDirectoryNavigation.Parent(expected.FullPath), token)
                .ConfigureAwait(false);
            if (listing.SingleOrDefault(file => file.FullPath == expected.FullPath) != expected)
                throw new IOException("Remote file details changed. Refresh and review the resume again.");
        }
        return RunAsync(async _ =>
        {
            // Checked once before the file is opened; the copy helper receives the same check as a
            // callback.
            await VerifyUnchanged(ct).ConfigureAwait(false);
            await using var source = await client.OpenAsync(expected.FullPath, FileMode.Open,
                FileAccess.Read, ct).ConfigureAwait(false);
            await VerifiedResumeDownload.CopyAsync(source, localFile, expected.Length, reviewedLocalLength,
                VerifyUnchanged, progress, ct).ConfigureAwait(false);
            return true;
        }, ct);
    }
    public Task<IReadOnlyList<RemoteFile>> ListAsync(string path, CancellationToken ct = default)
    {
        // ValidatePath only rejects empty, whitespace and NUL-containing paths, so relative paths
        // are passed to the server as given.
        ValidatePath(path);
        return RunAsync(_ => ReadDirectoryAsync(path, ct), ct);
    }
    public Task<RemoteTextPreview> PreviewTextAsync(string path, CancellationToken ct = default)
    {
        ValidateEntryPath(path);
        // Splits at the last slash: /etc/hosts gives parent /etc and name hosts, while /a has its
        // slash at index 0 and gets parent /.
        var slash = path.LastIndexOf('/');
        var parent = slash == 0 ? "/" : path[..slash];
        var name = path[(slash + 1)..];
        return RunAsync(async _ =>
        {
            // The parent is scanned for the name, not fully listed. The scan stops at the match,
            // but entries seen before it still count against the directory cap.
            var count = 0;
            var found = false;
            await foreach (var entry in client.ListDirectoryAsync(parent, ct)
                .ConfigureAwait(false))
            {
                if (entry.Name is "." or "..") continue;
                if (++count > MaximumDirectoryEntries) throw new SftpDirectoryLimitException();
                if (entry.Name != name) continue;
                // A match that is a link, is not a regular file, or whose full name differs from
                // the requested path is refused, not skipped.
                if (!entry.IsRegularFile || entry.IsSymbolicLink || entry.FullName != path)
                    throw new IOException("Only regular files can be previewed. Refresh the directory.");
                found = true;
                break;
            }
            if (!found) throw new IOException("The remote file no longer exists. Refresh the directory.");
            ct.ThrowIfCancellationRequested();
            await using var source = await client.OpenAsync(path, FileMode.Open,
                FileAccess.Read, ct).ConfigureAwait(false);
            return await RemoteTextPreview.ReadAsync(source, ct).ConfigureAwait(false);
        }, ct);
    }
    /// <summary>
    /// Copies with no listing check and no size limit. The destination stream stays with the caller
    /// and is neither flushed nor disposed here.
    /// </summary>
    public async Task DownloadAsync(string path, Stream destination,
        IProgress<long>? progress = null, CancellationToken ct = default)
    {
        ValidatePath(path);
        ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite) throw new ArgumentException("The destination stream must be writable.",
            nameof(destination));
        await RunAsync(async _ =>
        {
            await using var source = await client.OpenAsync(path, FileMode.Open, FileAccess.Read, ct)
                .ConfigureAwait(false);
            await CopyAsync(source, destination, progress, ct).ConfigureAwait(false);
            return true;
        }, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Unlike DownloadAsync, this first matches the file against the reviewed RemoteFile field by
    /// field and only then creates the destination, so a changed file leaves no local output.
    /// </summary>
    public async Task DownloadReviewedAsync(RemoteFile expected,
        Func<CancellationToken, Task<Stream>> createDestination, IProgress<long>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(expected); ArgumentNullException.ThrowIfNull(createDestination);
        ValidateEntryPath(expected.FullPath);
        if (!expected.IsRegularFile || expected.IsDirectory || expected.IsSymbolicLink)
            throw new ArgumentException("Only regular files can be downloaded in a queue.", nameof(expected));
        var slash = expected.FullPath.LastIndexOf('/'); var name = expected.FullPath[(slash + 1)..];
        if (name != expected.Name) throw new ArgumentException("The selected filename does not match its path.");
        var parent = slash == 0 ? "/" : expected.FullPath[..slash];
        await RunAsync(async _ =>
        {
            var count = 0; var found = false;
            await foreach (var entry in client.ListDirectoryAsync(parent, ct).ConfigureAwait(false))
            {
                if (entry.Name is "." or "..") continue;
                if (++count > MaximumDirectoryEntries) throw new SftpDirectoryLimitException();
                if (entry.Name != name) continue;
                var attributes = entry.Attributes;
                // These conversions repeat those in ReadDirectoryAsync: a LastWriteTimeUtc of
                // DateTime.MinValue means no time, and a user or group ID of -1 means none. If the
                // two ever drift apart, every reviewed file will look changed.
                var modified = attributes.LastWriteTimeUtc == DateTime.MinValue ? (DateTimeOffset?)null
                    : new DateTimeOffset(DateTime.SpecifyKind(attributes.LastWriteTimeUtc, DateTimeKind.Utc));
                if (!entry.IsRegularFile || entry.IsDirectory || entry.IsSymbolicLink ||
                    entry.FullName != expected.FullPath || entry.Length != expected.Length ||
                    modified != expected.LastModifiedUtc || PermissionBits(attributes) != expected.UnixPermissions ||
                    (attributes.UserId != -1 ? (uint?)attributes.UserId : null) != expected.UserId ||
                    (attributes.GroupId != -1 ? (uint?)attributes.GroupId : null) != expected.GroupId)
                    throw new IOException("Remote file details changed. Refresh and review downloads again.");
                found = true; break;
            }
            if (!found) throw new IOException("The remote file no longer exists. Refresh and review downloads again.");
            ct.ThrowIfCancellationRequested();
            // The destination is created only after the check passes, and finally disposes it
            // whatever happens.
            var destination = await createDestination(ct).ConfigureAwait(false);
            try
            {
                ct.ThrowIfCancellationRequested();
                if (!destination.CanWrite) throw new ArgumentException("The destination must be writable.");
                await using var source = await client.OpenAsync(expected.FullPath, FileMode.Open,
                    FileAccess.Read, ct).ConfigureAwait(false);
                await CopyAsync(source, destination, progress, ct).ConfigureAwait(false);
                await destination.FlushAsync(ct).ConfigureAwait(false);
                return true;
            }
            finally { if (destination != null) await destination.DisposeAsync(); }
        }, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// overwrite selects FileMode.Create, which replaces an existing file; otherwise CreateNew
    /// makes the open fail when the path exists. The source stream belongs to the caller and is not
    /// disposed here.
    /// </summary>
    public async Task UploadAsync(Stream source, string path, bool overwrite = false,
        IProgress<long>? progress = null, CancellationToken ct = default)
    {
        ValidatePath(path);
        ArgumentNullException.ThrowIfNull(source);
        if (!source.CanRead) throw new ArgumentException("The source stream must be readable.", nameof(source));
        FileMode mode = overwrite ? FileMode.Create : FileMode.CreateNew;
        await RunAsync(async _ =>
        {
            await using var destination = await client.OpenAsync(path, mode, FileAccess.Write, ct)
                .ConfigureAwait(false);
            await CopyAsync(source, destination, progress, ct).ConfigureAwait(false);
            await destination.FlushAsync(ct).ConfigureAwait(false);
            return true;
        }, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Both paths get only the loose ValidatePath check, and the rename is sent with no listing of
    /// either side.
    /// </summary>
    public async Task RenameAsync(string oldPath, string newPath, CancellationToken ct = default)
    {
        ValidatePath(oldPath);
        ValidatePath(newPath);
        await RunAsync(async _ =>
        {
            await client.RenameFileAsync(oldPath, newPath, ct).ConfigureAwait(false);
            return true;
        }, ct).ConfigureAwait(false);
    }
    public async Task CreateDirectoryAsync(string path, CancellationToken ct = default)
    {
        // The stricter entry check refuses the root, dot segments and trailing slashes.
        ValidateEntryPath(path);
        await RunAsync(async _ =>
        {
            await client.CreateDirectoryAsync(path, ct).ConfigureAwait(false);
            return true;
        }, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Only the type and full path are compared before deleting, not size or times, and the delete
    /// is issued on the listed entry itself.
    /// </summary>
    public async Task DeleteAsync(RemoteFile expected, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ValidateEntryPath(expected.FullPath);
        var slash = expected.FullPath.LastIndexOf('/');
        var name = expected.FullPath[(slash + 1)..];
        if (expected.Name != name || expected.IsSymbolicLink)
            throw new ArgumentException("Select a regular file or empty directory; " +
                "symbolic links cannot be deleted here.", nameof(expected));
        var parent = slash == 0 ? "/" : expected.FullPath[..slash];
        await RunAsync(async _ =>
        {
            var count = 0;
            await foreach (var entry in client.ListDirectoryAsync(parent, ct).ConfigureAwait(false))
            {
                if (entry.Name is "." or "..") continue;
                if (++count > MaximumDirectoryEntries)
                    throw new SftpDirectoryLimitException();
                if (entry.Name != name) continue;
                // The listed entry must be a regular file or a directory, not a link, and of the
                // same kind as the reviewed one; a file replaced by a directory of the same name
                // is refused.
                if (entry.IsSymbolicLink ||
                    (!entry.IsDirectory && !entry.IsRegularFile) ||
                    entry.IsDirectory != expected.IsDirectory ||
                    entry.FullName != expected.FullPath)
                    throw new IOException("Remote entry changed or is not a regular " +
                        "file or directory. Refresh before deleting.");
                await entry.DeleteAsync(ct).ConfigureAwait(false);
                return true;
            }
            // Reached only when the scan ends without finding the name, since a match either
            // throws or returns.
            throw new IOException("Remote entry no longer exists. Refresh before deleting.");
        }, ct).ConfigureAwait(false);
    }
    public async Task ChangePermissionsAsync(RemoteFile expected, string permissions,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ValidateEntryPath(expected.FullPath);
        var slash = expected.FullPath.LastIndexOf('/');
        var name = expected.FullPath[(slash + 1)..];
        // RemoteFilePermissions.Review turns the requested text into a mode for this entry before
        // any server call, so invalid input fails without using the session.
        var mode = RemoteFilePermissions.Review(expected, permissions);
        if (expected.Name != name) throw new ArgumentException("The selected filename does not match its path.",
            nameof(expected));
        var parent = slash == 0 ? "/" : expected.FullPath[..slash];
        await RunAsync(async _ =>
        {
            var count = 0;
            await foreach (var entry in client.ListDirectoryAsync(parent, ct).ConfigureAwait(false))
            {
                if (entry.Name is "." or "..") continue;
                if (++count > MaximumDirectoryEntries) throw new SftpDirectoryLimitException();
                if (entry.Name != name) continue;
                var attributes = entry.Attributes;
                var modified = attributes.LastWriteTimeUtc == DateTime.MinValue ? (DateTimeOffset?)null
                    : new DateTimeOffset(DateTime.SpecifyKind(attributes.LastWriteTimeUtc, DateTimeKind.Utc));
                // Permissions change only on a regular file whose listed details all still match
                // the review.
                if (!entry.IsRegularFile || entry.IsDirectory || entry.IsSymbolicLink ||
                    entry.FullName != expected.FullPath || PermissionBits(attributes) != expected.UnixPermissions ||
                    entry.Length != expected.Length || modified != expected.LastModifiedUtc ||
                    (attributes.UserId != -1 ? (uint?)attributes.UserId : null) != expected.UserId ||
                    (attributes.GroupId != -1 ? (uint?)attributes.GroupId : null) != expected.GroupId)
                    throw new IOException("Remote file details changed. Refresh and review " +
                        "permissions again.");
                ct.ThrowIfCancellationRequested();
                // When the requested mode equals the current bits, no request is sent.
                if (mode == expected.UnixPermissions) return true;
                // SetPermissions takes the octal digits written as a decimal number. Mode 493
                // (binary 111 101 101) becomes the string 755 and then the short 755; with setuid
                // added, 2541 becomes 4755. The largest mode, 4095, gives 7777, which fits in a
                // short.
                var digits = short.Parse(Convert.ToString(mode, 8), CultureInfo.InvariantCulture);
                // SetPermissions is synchronous, so it runs on a pool thread. The token only stops
                // it from starting; once it has started, cancellation is handled by RunAsync
                // disposing the client.
                await Task.Run(() => entry.SetPermissions(digits), ct).ConfigureAwait(false);
                return true;
            }
            throw new IOException("Remote file no longer exists. Refresh and review permissions again.");
        }, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Accepts only absolute paths of up to 4,096 characters with no control characters and no
    /// empty, . or .. segment. The segment test runs on everything after the leading slash, so /
    /// itself yields one empty segment and is refused, as are //a and /a/.
    /// </summary>
    private static void ValidateEntryPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path is not { Length: <= 4096 } ||
            !path.StartsWith('/') || path.Any(char.IsControl) || path[1..].Split('/')
            .Any(part => part is "" or "." or ".."))
        throw new ArgumentException("Use an absolute entry path without root, dot " +
            "segments, empty segments or control characters.", nameof(path));
    }
    /// <summary>
    /// Converts each listed entry into a RemoteFile. The cap is checked before adding, so a listing
    /// of exactly 2,000 entries succeeds and the 2,001st throws.
    /// </summary>
    private async Task<IReadOnlyList<RemoteFile>> ReadDirectoryAsync(string path, CancellationToken ct)
    {
        var result = new List<RemoteFile>();
        await foreach (var entry in client.ListDirectoryAsync(path, ct).ConfigureAwait(false))
        {
            if (entry.Name is "." or "..") continue;
            if (result.Count == MaximumDirectoryEntries) throw new SftpDirectoryLimitException();
            var attributes = entry.Attributes;
            var kind = KindOf(attributes);
            var permissions = PermissionBits(attributes);
            result.Add(new(entry.Name, entry.FullName, entry.IsDirectory, entry.IsSymbolicLink,
                entry.Length) { IsRegularFile = entry.IsRegularFile, Kind = kind,
                LastModifiedUtc = attributes.LastWriteTimeUtc == DateTime.MinValue ? null :
                    new DateTimeOffset(DateTime.SpecifyKind(attributes.LastWriteTimeUtc, DateTimeKind.Utc)),
                UserId = attributes.UserId != -1 ? (uint)attributes.UserId : null,
                GroupId = attributes.GroupId != -1 ? (uint)attributes.GroupId : null,
                UnixPermissions = kind != default || permissions != 0 ? permissions : null });
        }
        return result.AsReadOnly();
    }
    /// <summary>
    /// The order sets priority: attributes reporting a link are classed as SymbolicLink before the
    /// directory or regular-file tests are reached.
    /// </summary>
    private static RemoteFileKind KindOf(SftpFileAttributes attributes) =>
        attributes is { IsSymbolicLink: true } ? RemoteFileKind.SymbolicLink :
        attributes is { IsDirectory: true } ? RemoteFileKind.Directory :
        attributes is { IsRegularFile: true } ? RemoteFileKind.RegularFile :
        attributes is { IsSocket: true } ? RemoteFileKind.Socket :
        attributes is { IsNamedPipe: true } ? RemoteFileKind.NamedPipe :
        attributes is { IsBlockDevice: true } ? RemoteFileKind.BlockDevice :
        attributes is { IsCharacterDevice: true } ? RemoteFileKind.CharacterDevice : RemoteFileKind.Unknown;
    /// <summary>
    /// Builds the standard Unix mode bits: owner 0700, group 0070, others 0007, then setuid 04000,
    /// setgid 02000 and sticky 01000. rwxr-xr-x gives 0755, which is 493 in decimal.
    /// </summary>
    private static int PermissionBits(SftpFileAttributes attributes) =>
        (attributes.OwnerCanRead ? 0b100_000_000 : 0) | (attributes.OwnerCanWrite ? 0b010_000_000 : 0) |
        (attributes.OwnerCanExecute ? 0b001_000_000 : 0) | (attributes.GroupCanRead ? 0b000_100_000 : 0) |
        (attributes.GroupCanWrite ? 0b000_010_000 : 0) | (attributes.GroupCanExecute ? 0b000_001_000 : 0) |
        (attributes.OthersCanRead ? 0b000_000_100 : 0) | (attributes.OthersCanWrite ? 0b000_000_010 : 0) |
        (attributes.OthersCanExecute ? 0b000_000_001 : 0) | (attributes.IsUIDBitSet ? 0b100_000_000_000 : 0) |
        (attributes.IsGroupIDBitSet ? 0b010_000_000_000 : 0) | (attributes.IsStickyBitSet ? 0b001_000_000_000 : 0);
    /// <summary>
    /// Runs one operation under the semaphore. Disposal is checked before waiting and again after
    /// acquiring, because the session can be disposed while a call is queued. If ct fires while
    /// still queued, WaitAsync throws before the try, so nothing is released and the client stays
    /// alive.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        await operations.WaitAsync(ct).ConfigureAwait(false);
        // Any exception raised once ct is cancelled, including errors from the client being
        // disposed under the action, is reported as an OperationCanceledException for ct.
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            // Cancelling after this point disposes the whole client, which cuts off a blocked
            // SSH.NET call and leaves the session unusable. If ct is already cancelled, Register
            // runs DisposeCore at once and the next line throws.
            using var cancel = ct.Register(DisposeCore);
            ct.ThrowIfCancellationRequested();
            var result = await action(ct).ConfigureAwait(false);
            // A result that arrives after cancellation is discarded.
            ct.ThrowIfCancellationRequested();
            return result;
        }
        catch when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
        finally { operations.Release(); }
    }
    /// <summary>
    /// Copies until the source returns zero bytes. It reports 0 at the start, the running total at
    /// most about every 100 ms, and the final total at the end. Exceptions from the progress sink
    /// are swallowed, and neither stream is flushed or disposed here.
    /// </summary>
    private static async Task CopyAsync(Stream source, Stream destination, IProgress<long>? progress,
        CancellationToken ct)
    {
        var buffer = new byte[65536]; long transferred = 0;
        void report(long count) { try { progress?.Report(count); } catch { } }
        var elapsed = System.Diagnostics.Stopwatch.StartNew(); report(0);
        while (true)
        {
            var read = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (read == 0) break;
            await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            transferred += read;
            if (elapsed.ElapsedMilliseconds >= 100) { report(transferred); elapsed.Restart(); }
        }
        report(transferred);
    }
    /// <summary>
    /// The loose check for caller-supplied paths that need not be absolute.
    /// </summary>
    private static void ValidatePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\0'))
            throw new ArgumentException("A nonempty remote path without NUL characters is required.",
                nameof(path));
    }
    /// <summary>
    /// Interlocked.Exchange lets only the first caller dispose the client, whether that is
    /// DisposeAsync, a cancelled RunAsync or an abandoned connect.
    /// </summary>
    private void DisposeCore() { if (Interlocked.Exchange(ref disposed, 1) == 0) client.Dispose(); }
    /// <summary>
    /// Disposes at once, without waiting for an operation in progress or acquiring the semaphore.
    /// </summary>
    public ValueTask DisposeAsync() { DisposeCore(); return ValueTask.CompletedTask; }
}
