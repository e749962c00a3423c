namespace Dravonor.Ssh;

/// <summary>
/// Thrown when a remote directory exceeds the supported snapshot size.
/// </summary>
public sealed class SftpDirectoryLimitException : IOException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SftpDirectoryLimitException"/> class.
    /// </summary>
    public SftpDirectoryLimitException() : base("Directory exceeds the 2,000-entry browser limit. Open a smaller directory.") { }
}
