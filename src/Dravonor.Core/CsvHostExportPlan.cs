/*
 * Holds a finished host export: the CSV text and the rows it was built from, exposed read-only.
 */
namespace Dravonor.Core;

public sealed record CsvHostExportRow(
    string Name, string Address, ConnectionProtocol Protocol, int Port, string Username, string GroupPath);

public sealed class CsvHostExportPlan
{
    public string Csv { get; }
    public IReadOnlyList<CsvHostExportRow> Rows { get; }
    /// <summary>
    /// The array is wrapped rather than copied.
    /// </summary>
    internal CsvHostExportPlan(string csv, CsvHostExportRow[] rows)
    { Csv = csv; Rows = new System.Collections.ObjectModel.ReadOnlyCollection<CsvHostExportRow>(rows); }
}
