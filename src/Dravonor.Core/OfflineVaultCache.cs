/*
 * Keeps one encrypted vault snapshot per cache directory in offline-vault.json. Each record
 * carries format version 1, the scope built from the server endpoint and workspace, the revision
 * and the save time. WriteAsync serializes the whole record first, writes it to a uniquely named
 * temporary file, and then moves that file over the cache file, so a failed or cancelled write
 * leaves the previous file in place. One semaphore serializes writes, reads and deletes on an
 * instance, so none of them overlap on it.
 */
using System.Text.Json;

namespace Dravonor.Core;

public sealed class OfflineVaultCache
{
    private readonly string directory;
    private readonly Action<string> deleteTemporary;
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// This is 16 MiB, or 16,777,216 bytes. It limits both the serialized record on write and the
    /// file length accepted on read.
    /// </summary>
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
        // A revision below 1 or a missing envelope is refused before any file work; ReadAsync
        // applies the same rule to what it loads.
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
            // Cancellation that arrives after the temporary file is complete still stops before
            // the move. The finally block then removes the temporary file, and the old cache
            // stays.
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, FilePath, overwrite: true);
            temporary = null;
        }
        finally
        {
            // The nested finally releases the gate and zeroes the serialized bytes even when
            // deleting the temporary file throws.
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
            // A byte beyond the length measured at open means the file grew during the read, and
            // it is refused rather than parsed.
            if (stream.ReadByte() is not -1)
                throw new InvalidDataException("Offline snapshot changed while reading.");
            var cached = JsonSerializer.Deserialize<OfflineVaultSnapshot>(bytes, new JsonSerializerOptions
            {
                MaxDepth = 8
            });
            // The single cache file can hold a snapshot for another server or workspace. That case
            // throws; null is returned only when there is no file.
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
