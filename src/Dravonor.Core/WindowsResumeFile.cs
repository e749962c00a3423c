namespace Dravonor.Core;

/// <summary>
/// Opens the local copy a verified resume appends to (the Windows file picker's choice).
/// </summary>
public static class WindowsResumeFile
{
    /// <summary>The resume page accepts remote files of at most 256 MiB.</summary>
    const long MaximumLength = 256L * 1024 * 1024;

    /// <summary>
    /// Opens an existing regular file for reading and appending, held exclusively and never
    /// truncated.
    /// </summary>
    /// <exception cref="ArgumentException">The path is not absolute or its name is unsafe.</exception>
    /// <exception cref="IOException">Not a regular file, not seekable, or longer than 256 MiB.</exception>
    public static Stream Open(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new ArgumentException("An absolute local path is required.", nameof(path));
        if (!LocalDownloadName.IsValid(Path.GetFileName(path)))
            throw new ArgumentException("Unsafe local filename.", nameof(path));
        // Attributes come from the link itself, so a symbolic link or junction is refused rather
        // than followed.
        var attributes = File.GetAttributes(path);
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint | FileAttributes.Device)) != 0)
            throw new IOException("Choose a regular local file.");
        // FileMode.Open never creates or truncates; FileShare.None keeps others out while resuming.
        var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.Asynchronous);
        try
        {
            if (!stream.CanSeek)
                throw new IOException("Choose a regular local file.");
            if (stream.Length > MaximumLength)
                throw new IOException("The local file is larger than 256 MiB.");
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }
}
