/*
 * Turns a restricted OpenSSH client config into a host import plan, using the CSV import's reader
 * and plan types. CreatePlan parses in two passes. The first pass collects one Entry per literal
 * Host block with its HostName, User and Port options, and rejects the whole import for global
 * options, Include, Match, control characters or bad aliases. The second pass turns each Entry
 * into a report row and, when the entry is valid and not a duplicate, a new SSH host. The finished
 * plan is applied to the workspace before it is returned.
 */
using System.Globalization;
using System.Text;

namespace Dravonor.Core;

public static class OpenSshConfigImport
{
    public const int MaximumBytes = 1024 * 1024;
    public const int MaximumHosts = 1000;
    public static async Task<string> ReadAsync(Stream source, CancellationToken ct = default)
    {
        // Reading, with its size and encoding checks, comes from the CSV reader; only its
        // ArgumentException messages are reworded.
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
            // The keyword ends at the first space, tab or '='. For both 'Port = 2222' and
            // 'Port=2222', the value becomes '2222' once the leading '=' is removed.
            var split = line.IndexOfAny([' ', '\t', '=']);
            var keyword = (split < 0 ? line : line[..split]).ToLowerInvariant();
            var value = split < 0 ? "" : line[split..].Trim();
            if (value.StartsWith('=')) value = value[1..].Trim();
            if (keyword is "include" or "match") throw new ArgumentException($"Line {lineIndex + 1}: Include and Match are not supported; no hosts imported.");
            if (keyword == "host")
            {
                // Literal allows no spaces or wildcards, so 'Host a b' and 'Host *' both fail.
                // Aliases are compared ignoring case.
                if (!Literal(value) || value.Length > 100 || !aliases.Add(value))
                    throw new ArgumentException($"Line {lineIndex + 1}: use one unique literal Host alias per block; patterns, multiple aliases and repeated aliases are unsupported.");
                // The count is checked before adding, so the 1,001st Host block throws.
                if (entries.Count == MaximumHosts) throw new ArgumentException("OpenSSH config import is limited to 1,000 hosts.");
                entries.Add(current = new Entry(lineIndex + 1, value));
                continue;
            }
            if (current is null) throw new ArgumentException($"Line {lineIndex + 1}: global options are unsupported; put explicit options in each literal Host block.");
            // A repeated HostName, User or Port keeps its first value but, like any other keyword,
            // marks the entry so the second pass skips it.
            if (keyword is not ("hostname" or "user" or "port")) current.Unsupported = true;
            else if (!current.Options.TryAdd(keyword, value)) current.Unsupported = true;
        }
        if (entries.Count == 0) throw new ArgumentException("The config contains no literal Host blocks.");
        var add = new List<Host>(); var rows = new List<CsvHostImportRow>();
        foreach (var entry in entries)
        {
            var address = entry.Options.GetValueOrDefault("hostname", entry.Alias);
            var username = entry.Options.GetValueOrDefault("user", "");
            var portText = entry.Options.GetValueOrDefault("port", "22");
            // An absent User yields an empty name, which Literal rejects, so every host needs an
            // explicit User. NumberStyles.None also rejects signs and spaces in Port.
            if (entry.Unsupported || !Literal(address) || address.Length > 253 || Uri.CheckHostName(address) == UriHostNameType.Unknown ||
                !Literal(username) || username.Length > 200 || !int.TryParse(portText, NumberStyles.None,
                CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
            { rows.Add(new(entry.Line, entry.Alias, "", 0, "", ConnectionProtocol.Ssh, "", "Skipped: unsupported/duplicate option, missing explicit User or invalid value. Only HostName, User and Port are supported.", false)); continue; }
            // Duplicates are looked up in both the workspace and the hosts added earlier in this
            // import, so two blocks with the same user, address and port add only the first.
            var duplicate = workspace.Hosts.Concat(add).Any(h => (h.GroupId is null && h.Name == entry.Alias) || (h.Protocol == ConnectionProtocol.Ssh && h.Port == port && h.Username == username && string.Equals(h.Address, address, StringComparison.OrdinalIgnoreCase)));
            rows.Add(new(entry.Line, entry.Alias, address, port, username, ConnectionProtocol.Ssh, "", duplicate ? "Skipped: endpoint/username or root host name already exists." : "Add host (no credential or trusted key)", !duplicate));
            if (!duplicate) add.Add(new(Guid.NewGuid(), entry.Alias, address, port, username, ConnectionProtocol.Ssh, null, null, null, null));
        }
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
