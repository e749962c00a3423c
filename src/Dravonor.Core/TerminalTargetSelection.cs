namespace Dravonor.Core;

/// <summary>
/// One target offered for terminal selection.
/// </summary>
public sealed record TerminalSelectionEntry(Guid Id, string Name, bool IsConnected, bool IsIncluded);

/// <summary>
/// Target selection settled before connect: search narrows the rows shown, while the counts cover the whole set rather than the searched set.
/// </summary>
public sealed class TerminalTargetSelection
{
    private readonly TerminalSelectionEntry[] entries;

    /// <summary>
    /// The entries are copied, so later changes to the source sequence do not reach the counts.
    /// </summary>
    public TerminalTargetSelection(IEnumerable<TerminalSelectionEntry> entries) => this.entries = entries.ToArray();

    public int ConnectedCount => entries.Count(entry => entry.IsConnected);
    /// <summary>
    /// Only connected entries count as included, so a stored inclusion flag on an unavailable
    /// target is ignored.
    /// </summary>
    public int IncludedCount => entries.Count(entry => entry.IsConnected && entry.IsIncluded);
    public int UnavailableCount => entries.Length - ConnectedCount;

    public IReadOnlyList<TerminalSelectionEntry> Matching(string? search)
    {
        // Surrounding whitespace is ignored, and a null or blank search matches every entry.
        var query = search?.Trim() ?? "";
        // Ids match on their string form, so part of a Guid finds its entry.
        return Array.AsReadOnly(entries.Where(entry =>
            query.Length == 0 ||
            entry.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            entry.Id.ToString().Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray());
    }

    public IReadOnlySet<Guid> ChangeMatching(string? search, bool include)
    {
        // Ids are collected into a set so the per-entry membership test below stays cheap.
        var matching = Matching(search).Select(entry => entry.Id).ToHashSet();
        // The result holds the ids left out after the change. Matching connected rows join when
        // including, and all matching rows leave when excluding; other rows keep their current
        // state.
        return entries.Where(entry => (matching.Contains(entry.Id) && (!include || entry.IsConnected)) ? !include : !entry.IsIncluded)
            .Select(entry => entry.Id).ToHashSet();
    }
}
