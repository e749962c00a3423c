/*
 * Imports hosts from CSV text into a workspace. ReadAsync reads a stream as strict UTF-8 capped at
 * 1 MiB. CreatePlan parses the text with Parse, checks the headers and every row, and rejects the
 * whole import on the first invalid row. It then resolves group paths and drops duplicate hosts,
 * checking both existing hosts and rows accepted earlier in the same file. Finally it builds a
 * plan, applies it to the workspace and returns it.
 */
using System.Globalization;
using System.Text;

namespace Dravonor.Core;

public static class CsvHostImport
{
    public const int MaximumBytes = 1024*1024, MaximumRows = 1000;
    public static async Task<string> ReadAsync(Stream source, CancellationToken ct = default)
    { ArgumentNullException.ThrowIfNull(source); var buffer = new byte[MaximumBytes + 1]; int length = 0;
      while(length < buffer.Length) { ct.ThrowIfCancellationRequested(); int b = await source.ReadAsync(buffer.AsMemory(length), ct).ConfigureAwait(false); if(b == 0) break; length += b; }
      ct.ThrowIfCancellationRequested(); if(length > MaximumBytes) throw new ArgumentException($"CSV import is limited to 1 MiB.");
      // throwOnInvalid is true, so invalid byte sequences raise DecoderFallbackException, which is
      // rethrown as ArgumentException. A leading BOM is kept in the string and is trimmed in
      // CreatePlan.
      try { return new UTF8Encoding(false, true).GetString(buffer, 0, length); } catch(DecoderFallbackException) { throw new ArgumentException("CSV must use UTF-8 text."); } }
    public static CsvHostImportPlan CreatePlan(Workspace workspace, string csv)
    { ArgumentNullException.ThrowIfNull(workspace); ArgumentNullException.ThrowIfNull(csv); workspace.Validate();
      // The size is checked again in UTF-8 bytes because callers may pass a string that did not
      // come from ReadAsync.
      if(Encoding.UTF8.GetByteCount(csv) > MaximumBytes) throw new ArgumentException($"CSV import is limited to 1 MiB.");
      var records = Parse(csv.TrimStart('\uFEFF')); if(records.Count < 2) throw new ArgumentException("CSV needs a header and at least one host row.");
      string[] headers = [.. records[0].Select(value => value.Trim().ToLowerInvariant())], allowed = ["name","address","protocol","port","username","group"];
      // Headers are case-insensitive and must be unique, must come from the allowed set, and must
      // include name, address and protocol.
      if(headers.Distinct().Count() != headers.Length || headers.Any(h => !allowed.Contains(h)) || new[]{"name","address","protocol"}.Any(h => !headers.Contains(h))) throw new ArgumentException("CSV headers must include name,address,protocol and may include port,username,group only. Credentials are not supported.");
      // Row numbers count the header as row 1. A quoted field containing a newline is rejected
      // here as a control character.
      var rows = new List<CsvHostImportRow>(); for(int n = 1; n < records.Count; n++) { string[] row = records[n]; if(row.Any(field => field.Any(char.IsControl))) throw new ArgumentException($"CSV row {n + 1} contains unsupported control characters."); if(row.Length != headers.Length) throw new ArgumentException($"CSV row {n + 1} has an incorrect field count.");
        // A column absent from the header reads as an empty string.
        string Field(string name) => Array.IndexOf(headers, name) is var i && i >= 0 ? row[i].Trim() : ""; string name=Field("name"), address=Field("address"), username=Field("username"), groupPath=Field("group");
        // Any other protocol maps to -1, which is not a defined value, so the row is rejected. A
        // blank username defaults per protocol.
        var protocol = Field("protocol").ToLowerInvariant() switch { "ssh" => ConnectionProtocol.Ssh, "rdp" => ConnectionProtocol.Rdp, _ => (ConnectionProtocol)(-1) }; if(!Enum.IsDefined(protocol)) throw new ArgumentException($"CSV row {n + 1} must use SSH or RDP."); if(username.Length == 0) username = protocol == ConnectionProtocol.Ssh ? "root" : "Administrator";
        // NumberStyles.None rejects signs and surrounding spaces, so "+22" fails. A blank port
        // keeps the protocol default (22 or 3389).
        string rawPort = Field("port"); int port = protocol == ConnectionProtocol.Ssh ? 22 : 3389; if(rawPort.Length > 0 && (!int.TryParse(rawPort, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port is < 1 or > 65535)) throw new ArgumentException($"CSV row {n + 1} has an invalid port.");
        // Bracketed addresses are rejected. A group path may have at most 16 '/'-separated
        // segments, none padded with spaces and none "." or "..".
        if(!Valid(name,100) || !Valid(username,200) || !Valid(address,253) || address.Any(char.IsWhiteSpace) || address.StartsWith('[') || Uri.CheckHostName(address) == UriHostNameType.Unknown || groupPath.Length > MaximumRows || groupPath.Any(char.IsControl) || groupPath.Length > 0 && (groupPath.Split('/').Length > 16 || groupPath.Split('/').Any(part => !Valid(part,100) || part != part.Trim() || part is "." or ".."))) throw new ArgumentException($"CSV row {n + 1} has an invalid name, address, username or group path.");
        rows.Add(new(n + 1,name,address,port,username,protocol,groupPath,"")); }
      var existingGroups = workspace.Groups.GroupBy(g => (g.ParentId, g.Name)).ToDictionary(g => g.Key, g => g.ToArray());
      var createdGroups = new List<HostGroup>(); var hosts = workspace.Hosts.ToList(); var createdHosts = new List<Host>(); var outcomes = new List<CsvHostImportRow>();
      // Duplicates are found by case-insensitive address plus exact port, protocol and username.
      // Hosts added by earlier rows count too, because they are appended to this list.
      foreach(var row in rows)
      { if(hosts.Any(h => string.Equals(h.Address,row.Address,StringComparison.OrdinalIgnoreCase) && h.Port == row.Port && h.Protocol == row.Protocol && h.Username == row.Username)) { outcomes.Add(row with { Outcome = "Skipped: endpoint and username already exist." }); continue; }
        // Each path segment is resolved by (parent, name). Missing groups get new IDs but stay
        // pending until the row is accepted.
        Guid? parent = null; var pending = new List<HostGroup>(); foreach(var part in row.GroupPath.Length == 0 ? [] : row.GroupPath.Split('/'))
        { var existing = existingGroups.GetValueOrDefault((parent,part)) ?? []; if(existing.Length > 1) throw new ArgumentException($"CSV row {row.RowNumber} uses an ambiguous existing group path."); var group = existing.SingleOrDefault() ?? new HostGroup(Guid.NewGuid(),part,parent); if(existing.Length == 0) pending.Add(group); parent = group.Id; }
        // A row skipped here throws away its pending groups, so no empty groups are created.
        if(hosts.Any(h => h.GroupId == parent && h.Name == row.Name)) { outcomes.Add(row with { Outcome = "Skipped: name already exists in this group." }); continue; }
        // The new groups are registered so later rows with the same path reuse them instead of
        // creating copies.
        foreach(var group in pending) existingGroups.Add((group.ParentId,group.Name),[group]); createdGroups.AddRange(pending);
        var host = new Host(Guid.NewGuid(),row.Name,row.Address,row.Port,row.Username,row.Protocol,parent,null); hosts.Add(host); createdHosts.Add(host); outcomes.Add(row with { Outcome = "Add host (no credential or trusted key)", WillImport = true }); }
      // The plan is applied to the workspace before CreatePlan returns.
      var plan = new CsvHostImportPlan(workspace,createdGroups.ToArray(),createdHosts.ToArray(),outcomes.ToArray()); plan.Apply(workspace); return plan;
    }
    static bool Valid(string value,int maximum) => !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && !value.Any(char.IsControl);
    static List<string[]> Parse(string csv)
    { var rows = new List<string[]>(); var fields = new List<string>(); var field = new StringBuilder(); bool quoted = false, closedQuote = false, atStart = true;
      // The six-column cap matches the number of allowed headers.
      void EndField() { if(fields.Count == 6) throw new ArgumentException("CSV supports at most six columns."); fields.Add(field.ToString()); field.Clear(); closedQuote = false; atStart = true; }
      // 1001 records means the header plus 1,000 hosts.
      void EndRow() { EndField(); rows.Add([.. fields]); fields.Clear(); if(rows.Count > 1001) throw new ArgumentException("CSV import is limited to 1,000 hosts."); }
      for(int i = 0; i < csv.Length; i++) { char c = csv[i];
        // Inside quotes, a doubled quote becomes one literal quote.
        if(quoted) { if(c == '"') { if(i + 1 < csv.Length && csv[i + 1] == '"') { field.Append('"'); i++; } else { quoted = false; closedQuote = true; } } else field.Append(c); continue; }
        // CRLF counts as one break, as does a lone CR or LF. A blank line becomes a one-field row
        // that later fails the field-count check.
        if(c == ',') { EndField(); continue; } if(c == '\n' || c == '\r') { if(c == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++; EndRow(); continue; }
        // A quote may only open a field, and only a comma or line break may follow a closing
        // quote.
        if(closedQuote) throw new ArgumentException("CSV has characters after a closing quote."); if(c == '"') { if(!atStart) throw new ArgumentException("CSV contains an unescaped quote."); quoted = true; atStart = false; continue; }
        field.Append(c); atStart = false; }
      // A final row without a trailing newline is still emitted. Checking closedQuote also keeps a
      // last field of "" from being dropped.
      if(quoted) throw new ArgumentException("CSV contains an unterminated quoted field."); if(fields.Count > 0 || field.Length > 0 || closedQuote) EndRow(); return rows; }
}
