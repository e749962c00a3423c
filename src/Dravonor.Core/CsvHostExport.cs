/*
 * Builds a CSV export of workspace hosts, optionally limited to one folder's subtree, and holds an
 * import plan that adds new groups and hosts to a workspace only while it still matches a
 * snapshot. Export walks each host's group chain, rejects values that the CSV shape cannot carry
 * unchanged, sorts the rows, quotes each field, and enforces the import row and byte limits. It
 * then parses its own output with CsvHostImport.CreatePlan before returning. The import plan
 * copies its basis workspace's collections when it is built and compares them element by element
 * in Apply.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace Dravonor.Core;

public static class CsvHostExport
{
    public static CsvHostExportPlan CreatePlan(Workspace workspace, Guid? folderId = null)
    {
        ArgumentNullException.ThrowIfNull(workspace); workspace.Validate(); var groups = workspace.Groups.ToDictionary(g => g.Id); if (folderId is { } folder && !groups.ContainsKey(folder)) throw new ArgumentException("The export folder no longer exists.");
        // Siblings that share a parent and a name would give identical slash-joined paths, so
        // their ids are collected and later rejected.
        var ambiguousGroups = workspace.Groups.GroupBy(g => (g.ParentId, g.Name)).Where(g => g.Count() > 1).SelectMany(g => g.Select(item => item.Id)).ToHashSet();
        var exportRows = new List<CsvHostExportRow>();
        foreach (var host in workspace.Hosts)
        {
            var path = new List<HostGroup>(); var id = host.GroupId;
            // Collects groups from the host's own group up to the root, innermost first; a missing
            // parent id makes the dictionary lookup throw.
            while (id is not null) { path.Add(groups[id.Value]); id = groups[id.Value].ParentId; }
            if (folderId is { } requestedFolder && !path.Any(g => g.Id == requestedFolder)) continue;
            // Checked before adding, so only the first in-scope host past MaximumRows throws;
            // hosts outside the folder are never counted.
            if (exportRows.Count == CsvHostImport.MaximumRows) throw new ArgumentException("CSV export is limited to 1,000 hosts. Export a smaller folder.");
            // Reversed to root-first, so a host in Web under Root gets the path "Root/Web".
            path.Reverse(); if (path.Any(g => ambiguousGroups.Contains(g.Id))) throw new ArgumentException("CSV cannot preserve ambiguous sibling group names. Rename the groups before exporting.");
            if (path.Any(g => g.Name.Contains('/') || g.Name != g.Name.Trim())) throw new ArgumentException("CSV group names cannot contain slashes or surrounding whitespace. Rename the group before exporting.");
            var row = new CsvHostExportRow(host.Name, host.Address, host.Protocol, host.Port, host.Username, string.Join('/', path.Select(g => g.Name)));
            // A leading =, +, - or @ is rejected instead of escaped, so exported values always
            // match the workspace.
            foreach (var c in new[] { row.Name, row.Address, row.Username, row.GroupPath }) { if (c.Any(char.IsControl) || c != c.Trim()) throw new ArgumentException("CSV fields cannot contain control characters or surrounding whitespace. Edit the host or group before exporting."); if (c.Length > 0 && "=+-@".Contains(c[0])) throw new ArgumentException("CSV fields beginning with =, +, - or @ are unsafe in spreadsheets. Rename the host, username or group before exporting; values are never silently changed."); }
            exportRows.Add(row);
        }
        if (exportRows.Count == 0) throw new ArgumentException("There are no hosts to export in this scope.");
        // Ordinal sorting keeps the output byte-identical across cultures for the same workspace.
        var rows = exportRows.OrderBy(r => r.GroupPath, StringComparer.Ordinal).ThenBy(r => r.Name, StringComparer.Ordinal)
            .ThenBy(r => r.Address, StringComparer.Ordinal).ThenBy(r => r.Port).ThenBy(r => r.Username, StringComparer.Ordinal).ToArray();
        var builder = new StringBuilder("name,address,protocol,port,username,group\r\n");
        // The count starts with the header, so the limit covers the whole file.
        var bytes = Encoding.UTF8.GetByteCount(builder.ToString());
        foreach (var r in rows)
        {
            var line = string.Join(',', new[] { r.Name, r.Address, r.Protocol == ConnectionProtocol.Ssh ? "ssh" : "rdp", r.Port.ToString(CultureInfo.InvariantCulture), r.Username, r.GroupPath }.Select(Quote)) + "\r\n";
            bytes += Encoding.UTF8.GetByteCount(line);
            // Checked before appending, so an oversized line is never added to the builder.
            if (bytes > CsvHostImport.MaximumBytes) throw new ArgumentException("CSV export is limited to 1 MiB. Export a smaller folder.");
            builder.Append(line);
        }
        var csv = builder.ToString();
        // The plan is discarded; the call is made only so that an output the importer would reject
        // throws here.
        CsvHostImport.CreatePlan(Workspace.Empty, csv); // Round-trip validate the exact output shape.
        return new CsvHostExportPlan(csv, rows);
    }

    /// <summary>
    /// Every field is quoted and inner quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    private static string Quote(string field) => "\"" + field.Replace("\"", "\"\"") + "\"";
}

public sealed record CsvHostImportRow(int RowNumber, string Name, string Address, int Port, string Username,
    ConnectionProtocol Protocol, string GroupPath, string Outcome, bool WillImport = false);

/// <summary>Immutable, read-only result of a conservative host CSV import.</summary>
public sealed class CsvHostImportPlan
{
    private readonly Workspace basis;
    private readonly HostGroup[] groups;
    private readonly Host[] hosts;

    public IReadOnlyList<CsvHostImportRow> Rows { get; }
    public int AddedCount => hosts.Length;
    public int AddedGroupCount => groups.Length;
    public int SkippedCount => Rows.Count - AddedCount;

    /// <summary>
    /// Collections are copied, including each macro's Steps, so later changes to the source
    /// collections do not alter the snapshot.
    /// </summary>
    internal CsvHostImportPlan(Workspace basis, HostGroup[] groups, Host[] hosts, CsvHostImportRow[] rows) =>
        (this.basis, this.groups, this.hosts, Rows) = (basis with
        {
            Groups = [.. basis.Groups],
            Hosts = [.. basis.Hosts],
            Credentials = [.. basis.Credentials],
            Macros = [.. basis.Macros.Select(m => m with { Steps = [.. m.Steps] })],
            TunnelProfiles = [.. basis.TunnelProfiles]
        }, groups, hosts, new ReadOnlyCollection<CsvHostImportRow>(rows));

    public Workspace Apply(Workspace current)
    {
        // Macros are compared with Steps emptied and then Steps sequence by sequence, because
        // record equality would compare the Steps collections by reference.
        ArgumentNullException.ThrowIfNull(current); if (!basis.Groups.SequenceEqual(current.Groups) || !basis.Hosts.SequenceEqual(current.Hosts)
            || !basis.Credentials.SequenceEqual(current.Credentials) || !basis.TunnelProfiles.SequenceEqual(current.TunnelProfiles)
            || basis.Macros.Length != current.Macros.Length || basis.Macros.Where((m, i) => m with { Steps = [] } != current.Macros[i] with { Steps = [] } || !m.Steps.SequenceEqual(current.Macros[i].Steps)).Any())
            throw new InvalidOperationException("The workspace changed after import review. Choose the CSV again.");
        // New groups and hosts are appended after the existing ones, and Validate checks the
        // combined workspace.
        var updated = current with { Groups = [.. current.Groups, .. groups], Hosts = [.. current.Hosts, .. hosts] };
        updated.Validate();
        return updated;
    }
}
