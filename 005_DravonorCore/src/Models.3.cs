namespace Dravonor.Core;
public enum ConnectionProtocol { Ssh, Rdp }
public sealed record Host(Guid Id, string Name, string Address, int Port, string Username, ConnectionProtocol Protocol, Guid? GroupId, Guid? CredentialId, string? HostKeySha256 = null);
public sealed record Credential(Guid Id, string Name, string Password);
public sealed record Macro(Guid Id, string Name, string Command);
public sealed record Workspace(HostGroup[] Groups, Host[] Hosts, Credential[] Credentials, Macro[] Macros)
{
    public static Workspace Empty => new([], [], [], []);
    public void Validate()
    {
        if (Groups is null || Hosts is null || Credentials is null || Macros is null) throw new ArgumentException("Workspace collections are required.");
        Unique(Groups.Select(x => x.Id)); Unique(Hosts.Select(x => x.Id)); Unique(Credentials.Select(x => x.Id)); Unique(Macros.Select(x => x.Id));
        // ToDictionary runs after the uniqueness check, so duplicate group ids are reported by
        // Unique first.
        var ids = Groups.ToDictionary(x => x.Id);
        foreach (var group in Groups)
        {
            Required(group.Name, "Group name");
            var seen = new HashSet<Guid> { group.Id }; var parent = group.ParentId;
            // Walks up from each group to the root; a revisited id means a cycle, a missing id
            // means a dangling parent. The walk ends only when a parent is null.
            while (parent is { } current) { if (!seen.Add(current)) throw new ArgumentException("Group tree contains a cycle."); if (!ids.TryGetValue(current, out var next)) throw new ArgumentException("Parent group does not exist."); parent = next.ParentId; }
        }
        foreach (var credential in Credentials) { Required(credential.Name, "Credential name"); Required(credential.Password, "Password"); }
        foreach (var host in Hosts)
        {
            Required(host.Name, "Host name"); Required(host.Address, "Host address"); Required(host.Username, "Username");
            // Port must fit the TCP range 1 to 65535, and the address may not contain whitespace
            // anywhere.
            if (host.Address.Any(char.IsWhiteSpace) || host.Port is < 1 or > 65535 || !Enum.IsDefined(host.Protocol)) throw new ArgumentException("Invalid host address, port or protocol.");
            if (host.GroupId is { } group && !ids.ContainsKey(group)) throw new ArgumentException("Host group does not exist.");
            if (host.CredentialId is { } credential && !Credentials.Any(x => x.Id == credential)) throw new ArgumentException("Host credential does not exist.");
        }
        foreach (var macro in Macros) { Required(macro.Name, "Macro name"); Required(macro.Command, "Command"); }
    }
    static void Required(string value, string name) { if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException(name + " is required."); }
    /// <summary>
    /// Guid.Empty counts as invalid, and any repeated id in one collection is rejected.
    /// </summary>
    static void Unique(IEnumerable<Guid> ids) { var values = ids.ToArray(); if (values.Contains(Guid.Empty) || values.Distinct().Count() != values.Length) throw new ArgumentException("IDs must be unique and non-empty."); }
}
public static class WorkspaceEditing
{
    public static Workspace RemoveHost(this Workspace workspace, Guid id)
    {
        // Fails when the host is gone; SingleOrDefault also throws if two hosts share the id.
        var removed = workspace.Hosts.SingleOrDefault(x => x.Id == id) ?? throw new ArgumentException("Host no longer exists.");
        var hosts = workspace.Hosts.Where(x => x.Id != id).ToArray();
        // Drops the removed host's credential only when no remaining host still uses it. Other
        // credentials, and hosts without one, are left untouched.
        var credentials = workspace.Credentials.Where(x => x.Id != removed.CredentialId || hosts.Any(h => h.CredentialId == x.Id)).ToArray();
        return workspace with { Hosts = hosts, Credentials = credentials };
    }
    public static Workspace RemoveGroup(this Workspace workspace, Guid id)
    {
        if (!workspace.Groups.Any(x => x.Id == id)) throw new ArgumentException("Group no longer exists.");
        // Refuses to delete a non-empty group, so no child or host is left pointing at a missing
        // parent.
        if (workspace.Groups.Any(x => x.ParentId == id) || workspace.Hosts.Any(x => x.GroupId == id)) throw new ArgumentException("Move or delete the group's hosts and child groups before deleting it.");
        return workspace with { Groups = workspace.Groups.Where(x => x.Id != id).ToArray() };
    }
    /// <summary>
    /// Removing an unknown macro returns an equal workspace instead of throwing.
    /// </summary>
    public static Workspace RemoveMacro(this Workspace workspace, Guid id) => workspace with { Macros = workspace.Macros.Where(x => x.Id != id).ToArray() };
}
