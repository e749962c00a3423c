using Dravonor.Core;

namespace Dravonor.Ssh;

/// <summary>
/// Pure, deterministic transformation for an already-captured directory listing.
/// It never touches a remote peer.
/// </summary>
public static class RemoteFileListing {
    public static RemoteFile[] Order(
        IEnumerable<RemoteFile> entries,
        RemoteFileSort sort,
        string? filter = null) {
        ArgumentNullException.ThrowIfNull(entries);
        if (!Enum.IsDefined(sort)) throw new ArgumentOutOfRangeException(nameof(sort));
        // A null or blank filter becomes an empty string, which every name contains, so nothing is
        // filtered out.
        var query = filter?.Trim() ?? "";
        // Directories are always grouped first. Ordinal string comparison keeps
        // the order independent of the current culture.
        var ordered = entries.Where(item => item.Name.Contains(
                query, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.IsDirectory && !item.IsSymbolicLink);
        ordered = sort switch {
            RemoteFileSort.NameDescending => ordered
                .ThenByDescending(item => item.Name, StringComparer.Ordinal),
            RemoteFileSort.SizeAscending => ordered
                .ThenBy(item => item.Length < 0).ThenBy(item => item.Length)
                .ThenBy(item => item.Name, StringComparer.Ordinal),
            RemoteFileSort.SizeDescending => ordered
                .ThenBy(item => item.Length < 0).ThenByDescending(item => item.Length)
                .ThenBy(item => item.Name, StringComparer.Ordinal),
            RemoteFileSort.ModifiedNewest => ordered
                .ThenBy(item => !item.LastModifiedUtc.HasValue)
                .ThenByDescending(item => item.LastModifiedUtc)
                .ThenBy(item => item.Name, StringComparer.Ordinal),
            RemoteFileSort.ModifiedOldest => ordered
                .ThenBy(item => !item.LastModifiedUtc.HasValue)
                .ThenBy(item => item.LastModifiedUtc)
                .ThenBy(item => item.Name, StringComparer.Ordinal),
            _ => ordered.ThenBy(item => item.Name, StringComparer.Ordinal),
        };
        // Full path is an equality-preserving final key so duplicate labels from
        // an invalid or adversarial peer still have one stable presentation.
        return ordered.ThenBy(item => item.FullPath, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Formats a 12-bit Unix mode as four octal digits plus rwx/setuid/setgid/
    /// sticky notation.
    /// </summary>
    public static string FormatPermissions(int mode) {
        if (mode is < 0 or > 0x0fff) throw new ArgumentOutOfRangeException(nameof(mode));
        // This produces the ls-style letter. A lowercase s or t means the special bit and execute
        // are both set. An uppercase S or T means the special bit is set without execute.
        char Execute(int executable, int special, char set, char unset) =>
            ((mode & executable) != 0, (mode & special) != 0) switch {
                (true, true) => set,
                (false, true) => unset,
                (true, false) => 'x',
                _ => '-'
            };
        var symbolic = "" +
            ((mode & 0x100) != 0 ? 'r' : '-') + ((mode & 0x080) != 0 ? 'w' : '-') +
            Execute(0x040, 0x800, 's', 'S') +
            ((mode & 0x020) != 0 ? 'r' : '-') + ((mode & 0x010) != 0 ? 'w' : '-') +
            Execute(0x008, 0x400, 's', 'S') +
            ((mode & 0x004) != 0 ? 'r' : '-') + ((mode & 0x002) != 0 ? 'w' : '-') +
            Execute(0x001, 0x200, 't', 'T');
        // Padding to four digits always shows the special-bit digit. For example, mode 0x1ED
        // becomes "0755 (rwxr-xr-x)".
        var octal = Convert.ToString(mode, 8).PadLeft(4, '0');
        return octal + " (" + symbolic + ")";
    }
}

/// <summary>
/// Validated input for the explicit remote permission change.
/// </summary>
public static class RemoteFilePermissions {
    public static int Review(RemoteFile file, string? permissions) {
        ArgumentNullException.ThrowIfNull(file);
        if (!file.IsRegularFile || file.IsDirectory || file.IsSymbolicLink
                || file.UnixPermissions is not int current
                || current is < 0 or > 0x0fff)
            throw new ArgumentException("Select a regular file with reported Unix permissions.", nameof(file));
        if (permissions is null || permissions.Length != 3
            || permissions.Any(c => c is < '0' or > '7'))
            throw new ArgumentException("Enter exactly three octal digits (000–777). Special bits are preserved.", nameof(permissions));
        // The setuid, setgid and sticky bits (mask 0x0e00) are kept from the current mode. For
        // example, current 04755 with input "644" gives 04644.
        return current & 0x0e00 | Convert.ToInt32(permissions, 8);
    }
}
