namespace Dravonor.Ssh;

/// <summary>An immutable, fully materialized remote directory listing.</summary>
public sealed record RemoteDirectorySnapshot(string Path, IReadOnlyList<RemoteFile> Files);
