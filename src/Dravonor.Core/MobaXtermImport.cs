/*
 * Converts a MobaXterm configuration text into the same import plan that CSV import produces.
 * CreatePlan reads the text line by line and keeps only sections named Bookmarks or Bookmarks_
 * followed by digits, gathering each section's SubRep folder path and its bookmark lines. It then
 * splits each bookmark on '#' and '%', writes supported SSH or RDP entries as rows of a generated
 * CSV and records the rest as skipped rows. The CSV goes to CsvHostImport.CreatePlan, and the
 * resulting rows are renumbered to the original config lines. Structural errors throw, so nothing
 * is imported.
 */
using System.Globalization;
using System.Text;

namespace Dravonor.Core;

/// <summary>Imports deliberate [Bookmarks]/[Bookmarks_NUMBER] SSH/RDP bookmarks only.</summary>
public static class MobaXtermImport
{
public static async Task<string> ReadAsync(Stream source, CancellationToken ct = default)
    {
        // Reading is delegated to the CSV reader, and only the wording of its error message
        // changes.
        try { return await CsvHostImport.ReadAsync(source, ct).ConfigureAwait(false); }
        catch (ArgumentException exception) { throw new ArgumentException(exception.Message.Replace("CSV", "MobaXterm configuration")); }
    }

    public static CsvHostImportPlan CreatePlan(Workspace workspace, string config)
    {
        ArgumentNullException.ThrowIfNull(workspace); ArgumentNullException.ThrowIfNull(config); workspace.Validate();
        // The size is measured in UTF-8 bytes, not characters, against the CSV importer's byte
        // limit.
        if (Encoding.UTF8.GetByteCount(config) > CsvHostImport.MaximumBytes) throw new ArgumentException("MobaXterm import is limited to 1 MiB.");
        var sections = new List<Section>(); var seen = new HashSet<string>(StringComparer.Ordinal); Section? current = null; var bookmarks = 0;
        // Pairs each line with a 1-based number after removing a leading byte order mark and
        // turning CRLF into LF.
        foreach (var (line, raw) in config.TrimStart('\uFEFF').Replace("\r\n", "\n").Split('\n').Select((v, i) => (i + 1, v)))
            if (raw.StartsWith('['))
            {
                // Every header resets current, so lines under non-bookmark sections are ignored
                // until the next bookmark header.
                current = null; if (!raw.EndsWith(']')) throw Invalid(line); var name = raw[1..^1];
                // name[10..] is the text after "Bookmarks_": "Bookmarks_3" is kept, while
                // "Bookmarks_" or "Bookmarks_x" are skipped.
                if (name is not "Bookmarks" && (!name.StartsWith("Bookmarks_", StringComparison.Ordinal) || name[10..].Length == 0 || !name[10..].All(char.IsAsciiDigit))) continue;
                // A repeated bookmark section name rejects the whole file.
                if (!seen.Add(name)) throw Invalid(line); current = new(); sections.Add(current);
            }
            else if (current is not null && !string.IsNullOrWhiteSpace(raw) && !raw.StartsWith(';'))
            {
                var index = raw.IndexOf('='); if (index < 0) throw Invalid(line);
                var key = raw[..index]; var value = raw[(index + 1)..];
                if (key == "ImgNum") continue;
                if (key == "SubRep")
                {
                    // A section may have only one SubRep; a value already using forward slashes is
                    // rejected, and backslashes become forward slashes.
                    if (current.Path is not null) throw Invalid(line);
                    if (value.Contains('/')) throw Invalid(line);
                    current.Path = value.Replace('\\', '/');
                }
                else if (++bookmarks > 1_000) throw new ArgumentException("MobaXterm import is limited to 1,000 bookmarks.");
                else current.Entries.Add((line, key, value));
            }
        if (bookmarks == 0) throw new ArgumentException("No MobaXterm bookmarks found.");
        var csv = new StringBuilder("name,address,protocol,port,username,group\n"); var acceptedLines = new List<int>();
        var skippedRows = new List<CsvHostImportRow>();
        foreach (var section in sections) foreach (var (lineNumber, bookmarkName, definition) in section.Entries)
        {
            // An importable definition has exactly 7 '#' fields: an empty first field, digits in
            // the second, and a third field split on '%' into at least four parts. For example, a
            // third field of "0%srv%22%root" gives SSH, address srv, port 22 and user root.
            var details = definition.Split('#'); var flags = details.Length > 2 ? details[2].Split('%') : [];
            var kindFlag = flags.Length > 0 ? flags[0] : ""; var importable = details.Length == 7 && details[0].Length == 0 && int.TryParse(details[1], NumberStyles.None, CultureInfo.InvariantCulture, out _) && flags.Length >= 4 && kindFlag is "0" or "4";
            // Unsupported kinds, sections without a path and entries without a username are
            // reported as skipped rather than failing the import.
            if (!importable || section.Path is null || flags[3].Length == 0) { skippedRows.Add(new(lineNumber, $"Bookmark at line {lineNumber}", "", 0, "", ConnectionProtocol.Ssh, "", "Skipped: unsupported bookmark structure/protocol or missing explicit username/folder metadata.", false)); continue; }
            var values = new[] { bookmarkName, flags[1], kindFlag == "0" ? "ssh" : "rdp", flags[2], flags[3], section.Path };
            // Padded values, control characters or an empty port fail the whole import instead of
            // being skipped.
            if (values.Any(x => x != x.Trim() || x.Any(char.IsControl))
                || flags[2].Length == 0) throw Invalid(lineNumber);
            // Accepted line numbers are stored in CSV order, so the i-th plan row is later mapped
            // to the i-th accepted line.
            csv.AppendLine(string.Join(',', values.Select(Quote))); acceptedLines.Add(lineNumber);
        }
        // The plan is only built when at least one bookmark was accepted, and any CSV error is
        // replaced by a single generic message.
        CsvHostImportPlan? plan = null; if (acceptedLines.Count > 0) try { plan = CsvHostImport.CreatePlan(workspace, csv.ToString()); } catch (ArgumentException) { throw new ArgumentException("Invalid or ambiguous bookmark metadata. No hosts imported; check names, addresses, ports, usernames and folder paths."); }
        // With no plan, the original workspace is used, so only skipped rows are reported.
        var merged = plan?.Apply(workspace) ?? workspace;
        var rows = (plan?.Rows.Select((r, i) => r with { RowNumber = acceptedLines[i] }) ?? []).Concat(skippedRows).OrderBy(r => r.RowNumber).ToArray();
        // Hosts and groups past the original workspace's counts are reported as the new items.
        return new(workspace, merged.Groups.Skip(workspace.Groups.Length).ToArray(), merged.Hosts.Skip(workspace.Hosts.Length).ToArray(), rows);
    }
    /// <summary>
    /// Every field is quoted and embedded quotes are doubled, so commas inside values stay in one
    /// CSV field.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
    private static ArgumentException Invalid(int line) => new($"Invalid MobaXterm structure or metadata at line {line}. No hosts imported.");
    private sealed class Section { public List<(int, string, string)> Entries { get; } = []; public string? Path { get; set; } }
}
