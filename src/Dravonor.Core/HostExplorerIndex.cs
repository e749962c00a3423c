/*
 * Flattens a workspace's groups and hosts into one depth-first row array in which each group and
 * its descendants occupy a contiguous index range, so filtering and collapsing reduce to index
 * arithmetic. The constructor validates the hierarchy, sorts siblings, and records each row's
 * subtree end and parent row index. Filter marks matching rows, adds their ancestors, and skips
 * collapsed subtrees, then hands the result to HostExplorerView, which serves it in fixed-size
 * pages.
 */
using System.Collections.Frozen;
using System.Runtime.InteropServices;

namespace Dravonor.Core;

public sealed record HostExplorerRow(HostGroup? Group, Host? Host, int Depth, Guid? ParentId)
{
    /// <summary>
    /// Groups win over hosts; a row holding neither throws here.
    /// </summary>
    public Guid Id => Group?.Id ?? Host!.Id;
}

public sealed class HostExplorerIndex
{
    public const int MaximumSearchCharacters = 200;
    private readonly Dictionary<Guid, Host> hosts;
    private readonly Dictionary<Guid, HostGroup> groups;
    private readonly HostExplorerRow[] rows;
    /// <summary>
    /// Exclusive end of each row's subtree: rows[i] through rows[ends[i] - 1] are the row and its
    /// descendants, so a host's end is i + 1.
    /// </summary>
    private readonly int[] ends;
    /// <summary>
    /// Row index of each row's parent group, or -1 at the top level; always lower than the child's
    /// own index.
    /// </summary>
    private readonly int[] parents;
    public IReadOnlySet<Guid> SshHostIds { get; }

    public HostExplorerIndex(Workspace workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        // ToDictionary throws on duplicate ids, so each id occurs once.
        hosts = workspace.Hosts.ToDictionary(host => host.Id);
        groups = workspace.Groups.ToDictionary(group => group.Id);
        // Guid.Empty is the lookup key for top-level children below, so no real item may use it,
        // and every referenced parent group must exist.
        if (hosts.ContainsKey(Guid.Empty)
            || groups.ContainsKey(Guid.Empty)
            || groups.Values.Any(group => group.ParentId is { } parent && !groups.ContainsKey(parent))
            || hosts.Values.Any(host => host.GroupId is { } group && !groups.ContainsKey(group)))
        {
            throw new ArgumentException("Invalid host/group hierarchy.");
        }
        SshHostIds = hosts.Values.Where(host => host.Protocol == ConnectionProtocol.Ssh).Select(host => host.Id).ToFrozenSet();
        // Siblings sort case-insensitively, then ordinally to separate names differing only in
        // case, then by id, so the order is fully deterministic.
        var childGroups = groups.Values.GroupBy(group => group.ParentId ?? Guid.Empty)
            .ToDictionary(group => group.Key, group => group.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Name, StringComparer.Ordinal).ThenBy(item => item.Id).ToArray());
        var childHosts = hosts.Values.GroupBy(host => host.GroupId ?? Guid.Empty)
            .ToDictionary(group => group.Key, group => group.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Name, StringComparer.Ordinal).ThenBy(item => item.Id).ToArray());

        var flattened = new List<HostExplorerRow>();
        var rowEnds = new List<int>();
        var rowParents = new List<int>();
        // Index -1 marks an item to emit; a non-negative Index is a marker that closes that
        // group's subtree once all of its descendants are emitted.
        var stack = new Stack<(HostGroup? Group, Host? Host, int Depth, int Parent, int Index)>();
        // Pushing in reverse, hosts first, makes pops yield the sorted groups before the sorted
        // hosts.
        void Push(Guid parent, int depth, int parentIndex)
        {
            if (childHosts.TryGetValue(parent, out var parentHosts))
                for (var i = parentHosts.Length - 1; i >= 0; i--)
                    stack.Push((null, parentHosts[i], depth, parentIndex, -1));
            if (childGroups.TryGetValue(parent, out var parentGroups))
                for (var i = parentGroups.Length - 1; i >= 0; i--)
                    stack.Push((parentGroups[i], null, depth, parentIndex, -1));
        }
        Push(Guid.Empty, 0, -1);
        while (stack.TryPop(out var current))
        {
            if (current.Index >= 0)
            {
                rowEnds[current.Index] = flattened.Count;
                continue;
            }
            var index = flattened.Count;
            flattened.Add(new HostExplorerRow(current.Group, current.Host, current.Depth,
                current.Group?.ParentId ?? current.Host?.GroupId));
            rowEnds.Add(index + 1);
            rowParents.Add(current.Parent);
            if (current.Group is { } group)
            {
                // Pushed beneath the children, so it pops only after the whole subtree has been
                // emitted.
                stack.Push((null, null, 0, 0, index));
                Push(group.Id, current.Depth + 1, index);
            }
        }
        // Groups on a cycle never hang from the top level, so they are never reached and the row
        // count comes up short.
        if (flattened.Count != hosts.Count + groups.Count) throw new ArgumentException("Group hierarchy contains a cycle.");
        rows = [.. flattened];
        ends = [.. rowEnds]; parents = [.. rowParents];
    }

    public Host? FindHost(Guid id) => hosts.GetValueOrDefault(id);
    public HostGroup? FindGroup(Guid id) => groups.GetValueOrDefault(id);
    public static string NormalizeSearch(string? query)
    {
        var normalized = query?.Trim() ?? "";
        if (normalized.Length > MaximumSearchCharacters)
            throw new ArgumentException($"Host search is limited to {MaximumSearchCharacters} characters.");
        return normalized;
    }
    public static bool Matches(string value, string query)
        => query.Length == 0 || value.Contains(query, StringComparison.OrdinalIgnoreCase);
    public HostExplorerView Filter(string? search, IReadOnlySet<Guid> collapsed)
    {
        ArgumentNullException.ThrowIfNull(collapsed);
        var query = NormalizeSearch(search);
        var include = new bool[rows.Length];
        var matchingHosts = 0;
        var matchingGroupEnd = 0;
        for (var i = 0; i < rows.Length; i++)
        {
            var row = rows[i];
            // In pre-order, a matching group covers every row up to its subtree end; taking the
            // maximum keeps an outer match's range when a nested group also matches, e.g. a
            // matching group at 0 with end 3 includes rows 1 and 2.
            if (row.Group is { } group && Matches(group.Name, query)) matchingGroupEnd = Math.Max(matchingGroupEnd, ends[i]);
            include[i] = query.Length == 0 || i < matchingGroupEnd || (row.Host is { } host
                && (Matches(host.Name, query) || Matches(host.Address, query)));
            // Counted before collapsing is applied, unlike visibleHosts.
            if (include[i] && row.Host is not null) matchingHosts++;
        }
        // Walking backwards works because parents precede children: a row marked by its child is
        // visited later and marks its own parent, so whole ancestor chains are included.
        for (var i = rows.Length - 1; i >= 0; i--)
            if (include[i] && parents[i] >= 0) include[parents[i]] = true;
        var visible = new List<HostExplorerRow>();
        var visibleHosts = 0;
        for (var i = 0; i < rows.Length; i++)
            if (include[i])
            {
                var row = rows[i];
                visible.Add(row);
                if (row.Host is not null) visibleHosts++;
                // Collapsing applies only without a query; jumping to ends[i] - 1 lets the loop
                // increment resume just past the hidden subtree.
                if (query.Length == 0 && row.Group is { } group && collapsed.Contains(group.Id)) i = ends[i] - 1;
            }
        return new HostExplorerView([.. visible], matchingHosts, visibleHosts);
    }
}

public sealed class HostExplorerView
{
    public const int PageSize = 200;
    private readonly HostExplorerRow[] rows;
    public int TotalRows => rows.Length;
    public int MatchingHosts { get; }
    public int VisibleHosts { get; }
    /// <summary>
    /// Ceiling division with at least one page, e.g. 401 rows give 3 pages and 0 rows give 1.
    /// </summary>
    public int PageCount => Math.Max(1, (rows.Length + PageSize - 1) / PageSize);
    internal HostExplorerView(HostExplorerRow[] rows, int matchingHosts, int visibleHosts)
    { this.rows = rows; MatchingHosts = matchingHosts; VisibleHosts = visibleHosts; }
    /// <summary>
    /// Out-of-range page numbers snap to the first or last page.
    /// </summary>
    public int ClampPage(int page) => Math.Clamp(page, 0, PageCount - 1);
    public IReadOnlyList<HostExplorerRow> Page(int page) => Array.AsReadOnly(rows.Skip(ClampPage(page) * PageSize).Take(PageSize).ToArray());
}
