/*
 * Prepares the creation or edit of one folder in a Workspace, then applies it only if the
 * workspace has not changed. Create checks the name and parent, using ExcludedParents so a folder
 * cannot move under itself or a descendant. It also records the old and new paths plus counts of
 * affected descendant folders and hosts for review. The constructor snapshots the workspace's
 * collections, and Apply compares the current workspace against that snapshot, throwing on any
 * difference so the plan must be rebuilt. ParentChoices builds readable, sorted paths for choosing
 * a parent.
 */
namespace Dravonor.Core;

public sealed class FolderEditPlan
{
    private readonly Workspace basis;
    private readonly HostGroup replacement;
    private readonly bool creating;
    public string OldPath { get; }
    public string NewPath { get; }
    public int DescendantFolders { get; }
    public int AffectedHosts { get; }

    private FolderEditPlan(Workspace basis, HostGroup replacement, bool creating, string oldPath, string newPath, int folders, int hosts)
    {
        // Collection expressions build new collections, including each macro's steps, so the
        // snapshot does not follow later changes to the source arrays.
        this.basis = basis with
        {
            Groups = [.. basis.Groups],
            Hosts = [.. basis.Hosts],
            Credentials = [.. basis.Credentials],
            Macros = basis.Macros.Select(m => m with { Steps = [.. m.Steps] }).ToArray(),
            TunnelProfiles = [.. basis.TunnelProfiles],
        };
        this.replacement = replacement;
        this.creating = creating;
        OldPath = oldPath;
        NewPath = newPath;
        DescendantFolders = folders;
        AffectedHosts = hosts;
    }

    public static IReadOnlySet<Guid> ExcludedParents(Workspace workspace, Guid? editedId)
    {
        workspace.Validate();
        var excluded = new HashSet<Guid>();
        // When a folder is being created, nothing is excluded.
        if (editedId is not { } id)
        {
            return excluded;
        }
        if (!workspace.Groups.Any(group => group.Id == id)) throw new ArgumentException("The folder no longer exists.");
        var children = workspace.Groups.Where(g => g.ParentId is not null).ToLookup(g => g.ParentId!.Value);
        // Depth-first walk over child links. The result includes the edited folder itself, and Add
        // returning false stops the walk from revisiting a folder.
        var stack = new Stack<Guid>(); stack.Push(id);
        while (stack.TryPop(out var current)) if (excluded.Add(current)) foreach (var child in children[current]) stack.Push(child.Id);
        return excluded;
    }

    public static IReadOnlyList<ParentChoice> ParentChoices(Workspace workspace, IReadOnlySet<Guid> excluded)
    {
        var groups = workspace.Groups.ToDictionary(g => g.Id);
        return workspace.Groups.Where(g => !excluded.Contains(g.Id)).Select(group =>
        {
            // Walks up at most 8 ancestors and cuts names longer than 80 characters. If the chain
            // goes higher, "… / " is prepended. For example, C under B under A gives "A / B / C".
            var labels = new List<string>(); HostGroup? c = group; int n = 0;
            while (c is not null && n++ < 8) { labels.Add(c.Name.Length <= 80 ? c.Name : c.Name[..80] + "…"); c = c.ParentId is { } p && groups.TryGetValue(p, out var parent) ? parent : null; }
            labels.Reverse(); return new ParentChoice(group.Id, (c is null ? "" : "… / ") + string.Join(" / ", labels));
        }).OrderBy(g => g.Path, StringComparer.OrdinalIgnoreCase).ThenBy(g => g.Id).ToArray();
    }

    public static FolderEditPlan Create(Workspace workspace, Guid? editedId, string name, Guid? parent)
    {
        ArgumentNullException.ThrowIfNull(name);
        var excluded = ExcludedParents(workspace, editedId);
        name = name.Trim();
        if (name is not { Length: >= 1 and <= 128 } || name.Any(char.IsControl)) throw new ArgumentException("Use a folder name of 1–128 characters without control characters.");
        // A null parent places the folder at top level.
        if (parent is { } destination && (!workspace.Groups.Any(g => g.Id == destination) || excluded.Contains(destination))) throw new ArgumentException("Choose an existing parent outside this folder and its descendants.");
        // Sibling names compare ignoring case. The edited folder is skipped, so renaming it with
        // only a change of case is allowed.
        if (workspace.Groups.Any(g => g.Id != editedId && g.ParentId == parent && string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("A folder with this name already exists in the chosen parent (ignoring case).");
        var group = new HostGroup(editedId ?? Guid.NewGuid(), name, parent);
        // An edited folder is replaced in place and keeps its position, while a new folder is
        // appended.
        var edited = workspace with { Groups = editedId is null ? [.. workspace.Groups, group] : [.. workspace.Groups.Select(g => g.Id == editedId ? group : g)] };
        edited.Validate();
        // The excluded set contains the folder itself, hence Count - 1. Math.Max covers creation,
        // where the set is empty.
        return new(workspace, group, editedId is null, editedId is null ? "(new folder)" : HostMovePlan.GroupPath(workspace, editedId), HostMovePlan.GroupPath(edited, group.Id), Math.Max(0, excluded.Count - 1), workspace.Hosts.Count(h => h.GroupId is { } groupId && excluded.Contains(groupId)));
    }

    public Workspace Apply(Workspace current)
    {
        current.Validate();
        // Macros are compared with their steps removed, and the steps are then compared by
        // content. This way step collections are checked element by element rather than as one
        // member value.
        if (!basis.Groups.SequenceEqual(current.Groups) || !basis.Hosts.SequenceEqual(current.Hosts) || !basis.Credentials.SequenceEqual(current.Credentials)
            || !basis.TunnelProfiles.SequenceEqual(current.TunnelProfiles) || basis.Macros.Length != current.Macros.Length
            || basis.Macros.Where((m, i) => m with { Steps = [] } != current.Macros[i] with { Steps = [] } || !m.Steps.SequenceEqual(current.Macros[i].Steps)).Any())
            throw new InvalidOperationException("The workspace changed after folder review. Review the edit again.");
        var edited = current with { Groups = !creating ? current.Groups.Select(g => g.Id == replacement.Id ? replacement : g).ToArray() : [.. current.Groups, replacement] };
        edited.Validate(); return edited;
    }

    public sealed record ParentChoice(Guid Id, string Path);
}
