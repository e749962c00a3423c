namespace Dravonor.Core;

/// <summary>Safe atomic-local filename creation without path or alternate-stream input from servers.</summary>
public static class LocalDownloadName
{
    /// <summary>Create exactly one new local file (never overwrites, never creates directories).</summary>
    /// <exception cref="ArgumentException">Folder or filename is unsafe.</exception>
    public static Stream CreateNew(string folder, string name)
    {
        if (!IsValid(name)) throw new ArgumentException("Unsafe destination filename.", nameof(name));
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder)) throw new ArgumentException("An absolute local folder is required.", nameof(folder));
        // CreateNew throws if the file exists, so nothing is overwritten; a missing folder also
        // throws.
        return new FileStream(Path.Combine(folder, name), FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
    }

    /// <summary>Conservative portable single component; rejects drive, slash and reserved-name tricks.</summary>
    public static bool IsValid(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name is "." or "..") return false;
        // Trailing dots and spaces are stripped by Windows, which could alias another name.
        if (name.EndsWith('.') || name.EndsWith(' ') || name.Any(static c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c))) return false;
        // Reserved device names apply regardless of extension, e.g. "nul.txt" yields stem "NUL".
        var stem = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$") return false;
        // Superscript digits are included because Windows also treats COM¹ and LPT² as device
        // names.
        return !(stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && "123456789¹²³".Contains(stem[3]));
    }
}
