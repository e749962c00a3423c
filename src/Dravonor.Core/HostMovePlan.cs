using System.Linq;

namespace Dravonor.Core;

/// <summary>
/// Reviewable, snapshot-bound host move rows; never a second source of saved truth.
/// </summary>
public sealed class HostMovePlan
{
    public const int MaximumHosts = 256;
    private readonly Workspace basis;
    private readonly HashSet<Guid> moving;
    private readonly Guid? destination;

    /// <summary>Server-order review rows for the exact basis snapshot.</summary>
    public IReadOnlyList<HostMoveReview> Rows { get; }

    /// <summary>Number of hosts whose saved group changes (bounded, up to 256).</summary>
    public int MovedCount => moving.Count;

    /// <summary>Number of selected hosts already in the destination.</summary>
    public int UnchangedCount => Rows.Count - MovedCount;

    private HostMovePlan(
        Workspace workspace,
        HashSet<Guid> moving,
        Guid? destination,
        HostMoveReview[] rows)
    {
        // Copies each array (and each macro's Steps) so later edits to the caller's arrays cannot
        // alter the basis that Apply compares against.
        basis = workspace with
        {
            Groups = workspace.Groups.ToArray(),
            Hosts = workspace.Hosts.ToArray(),
            Credentials = workspace.Credentials.ToArray(),
            Macros = workspace.Macros.Select(m => m with { Steps = m.Steps.ToArray() }).ToArray(),
            TunnelProfiles = workspace.TunnelProfiles.ToArray()
        };
        this.moving = moving;
        this.destination = destination;
        Rows = Array.AsReadOnly(rows);
    }

    /// <summary>
    /// At most 256 distinct hosts (server order) from a snapshot. Destination null = root.
    /// Already-there hosts are labeled Unchanged; movers whose names would clash
    /// (ignoring case) in the destination are rejected.
    /// </summary>
    public static HostMovePlan Create(Workspace workspace, IEnumerable<Guid> selectedIds, Guid? destination)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(selectedIds);
        workspace.Validate();
        // Takes one past the limit so an oversized selection is detected without enumerating the
        // whole sequence; 300 ids stops after 257.
        var selected = selectedIds.Take(MaximumHosts + 1).ToArray();
        if (selected.Length is < 1 or > MaximumHosts ||
            selected.Distinct().Count() != selected.Length)
        {
            throw new ArgumentException("Choose 1–256 distinct hosts to move.");
        }

        var hosts = workspace.Hosts.ToDictionary(host => host.Id);
        if (selected.Any(id => !hosts.ContainsKey(id)))
            throw new ArgumentException("A selected host no longer exists.");
        if (destination is { } group &&
            !workspace.Groups.Any(existing => existing.Id == group))
        {
            throw new ArgumentException("The destination group no longer exists.");
        }

        // Hosts already in the destination stay in Rows as unchanged but are left out of the
        // moving set and the name check.
        var moving = selected.Where(id => hosts[id].GroupId != destination).ToHashSet();
        // Starts from every name already in the destination, compared ignoring case, so a mover
        // clashes with residents as well as with other movers.
        var names = workspace.Hosts
            .Where(host => host.GroupId == destination)
            .Select(host => host.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Walks in selection order, so the first clashing mover triggers the throw; hosts that are
        // not moving never collide with themselves.
        foreach (var id in selected.Where(moving.Contains))
            if (!names.Add(hosts[id].Name))
            {
                throw new ArgumentException(
                    "Two hosts would have the same name in the destination (ignoring case). Rename the conflicting hosts before moving.");
            }

        var rows = selected.Select(id => new HostMoveReview(
            id,
            hosts[id].Name,
            hosts[id].Address,
            hosts[id].Port,
            GroupPath(workspace, hosts[id].GroupId),
            GroupPath(workspace, destination),
            moving.Contains(id))).ToArray();
        return new HostMovePlan(workspace, moving, destination, rows);
    }

    /// <summary>
    /// Revalidates the exact snapshot and applies only host GroupId changes; everything
    /// else in the workspace is the supplied current value.
    /// </summary>
    public Workspace Apply(Workspace current)
    {
        ArgumentNullException.ThrowIfNull(current);
        current.Validate();
        // Any difference in groups, hosts, credentials, tunnels or macros rejects the plan, so a
        // stale review can never overwrite newer edits.
        if (!basis.Groups.SequenceEqual(current.Groups) ||
            !basis.Hosts.SequenceEqual(current.Hosts) ||
            !basis.Credentials.SequenceEqual(current.Credentials) ||
            !basis.TunnelProfiles.SequenceEqual(current.TunnelProfiles) ||
            basis.Macros.Length != current.Macros.Length ||
            basis.Macros.Where((m, i) =>
                m with { Steps = [] } != current.Macros[i] with { Steps = [] } ||
                !m.Steps.SequenceEqual(current.Macros[i].Steps)).Any())
        {
            throw new InvalidOperationException("The workspace changed after move review. Review the move again.");
        }

        var result = current with
        {
            Hosts = current.Hosts.Select(
                host => moving.Contains(host.Id) ? host with { GroupId = destination } : host).ToArray()
        };
        // Validates the result again so a move that breaks a workspace rule fails here rather than
        // being returned.
        result.Validate();
        return result;
    }

    /// <summary>Group names from the root joined by " / ", followed by the group's [GUID]; "(root)" for null.</summary>
    public static string GroupPath(Workspace workspace, Guid? groupId)
    {
        if (groupId is not { } id) return "(root)";
        var byId = workspace.Groups.ToDictionary(group => group.Id);
        var names = new List<string>();
        var seen = new HashSet<Guid>();
        // Climbs from the group through ParentId to the root; the seen set makes a parent cycle
        // throw instead of looping forever.
        for (Guid? current = id; current is { } x; current = byId[x].ParentId)
        {
            if (!seen.Add(x) || !byId.TryGetValue(x, out var group))
                throw new ArgumentException("Invalid group path.");
            names.Add(group.Name);
        }

        // Names were collected leaf first, so reversing gives "Parent / Child [id]".
        names.Reverse();
        return string.Join(" / ", names) + $" [{id:D}]";
    }
}
