namespace Dravonor.Ssh;

/// <summary>
/// Immutable metadata for a remote file-system entry.
/// </summary>
/// <param name="Name">The final path component.</param>
/// <param name="FullPath">The normalized remote absolute path.</param>
/// <param name="IsDirectory">Whether the entry is a directory.</param>
/// <param name="IsSymbolicLink">Whether the entry is a symbolic link.</param>
/// <param name="Length">The byte size of the entry.</param>
public sealed record RemoteFile(string Name, string FullPath, bool IsDirectory, bool IsSymbolicLink, long Length)
{
    /// <summary>Whether the entry is a supported regular file.</summary>
    public bool IsRegularFile { get; init; }

    /// <summary>The remote last-modification timestamp.</summary>
    public DateTimeOffset? LastModifiedUtc { get; init; }

    /// <summary>The complete Unix file mode.</summary>
    public int? UnixPermissions { get; init; }

    /// <summary>The remote owner identifier.</summary>
    public uint? UserId { get; init; }

    /// <summary>The remote group identifier.</summary>
    public uint? GroupId { get; init; }

    /// <summary>The normalized kind.</summary>
    public RemoteFileKind Kind { get; init; }
}
