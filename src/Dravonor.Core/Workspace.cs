/*
 * Keeps a connection workspace (groups, hosts, credentials, macros and tunnel profiles) as an
 * immutable record and checks that its parts are consistent. Validate checks that IDs are unique,
 * that the group tree has no cycles, that each host's references resolve and that each macro is
 * well formed. ValidateConnectionSnapshot compares the host, credential and jump route captured
 * before connecting against the current arrays, so an edit made during connection setup is caught.
 * WorkspaceEditing returns changed copies through `with` and refuses removals that would leave
 * dangling references.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Dravonor.Core;
public sealed record Workspace(HostGroup[] Groups, Host[] Hosts, Credential[] Credentials, Macro[] Macros) {
  public static Workspace Empty => new([], [], [], []);
  public TunnelProfile[] TunnelProfiles { get; init; } = Array.Empty<TunnelProfile>();
  /// <summary>
  /// The target must equal, by record equality, the stored host with the same ID, so a stale copy
  /// is rejected. SingleOrDefault also throws if an ID occurs more than once. A host without a jump
  /// host yields null.
  /// </summary>
  public SshJumpRoute? ResolveJumpRoute(Host target) { if(Hosts.SingleOrDefault(host=>host.Id==target.Id)!=target)throw new InvalidOperationException("The target host changed. Resolve its route again with current settings."); if(target.JumpHostId is not Guid jumpId)return null; Host jump=Hosts.SingleOrDefault(host=>host.Id==jumpId)??throw new ArgumentException("The jump host no longer exists."); Credential credential=Credentials.SingleOrDefault(item=>item.Id==jump.CredentialId)??throw new ArgumentException("The jump host needs an SSH credential."); var route=new SshJumpRoute(jump,credential); route.Validate(target); return route; }
  public void ValidateConnectionSnapshot(Host host, Credential? credential) { ValidateConnectionSnapshot(host,credential,null); }
  /// <summary>
  /// A prompt-only connection is an SSH host with no stored credential and none supplied, and it is
  /// accepted only when the caller allows it. In every other case the credential must be present
  /// and must match the host's CredentialId and the stored credential. The jump route is then
  /// resolved again, and it must match the one passed in, where null matches null.
  /// </summary>
  public void ValidateConnectionSnapshot(Host host,Credential? credential,SshJumpRoute? jump,bool allowPromptOnlyTarget=false){bool promptOnly=allowPromptOnlyTarget&&host.Protocol==ConnectionProtocol.Ssh&&host.CredentialId is null&&credential is null;if(Hosts.SingleOrDefault(h=>h.Id==host.Id)!=host|| !promptOnly&&(credential is null||host.CredentialId!=credential.Id||Credentials.SingleOrDefault(c=>c.Id==host.CredentialId)!=credential))throw new InvalidOperationException("The host or credential changed while connecting. Start the connection again with the current settings.");if(ResolveJumpRoute(host)!=jump)throw new InvalidOperationException("The jump host or credential changed while connecting. Start the connection again with the current settings.");}
  public void Validate() {
    if(Groups is null||Hosts is null||Credentials is null||Macros is null||TunnelProfiles is null)throw new ArgumentException("Workspace collections are required.");
    // These checks run before ToDictionary below, so a duplicate group ID fails with this message
    // instead of the dictionary's own exception.
    Unique(Groups.Select(x=>x.Id)); Unique(Hosts.Select(x=>x.Id)); Unique(Credentials.Select(x=>x.Id)); Unique(Macros.Select(x=>x.Id));
    if(TunnelProfiles.Length>256||TunnelProfiles.Any(x=>x is null))throw new ArgumentException("A workspace supports at most 256 non-null tunnel profiles.");Unique(TunnelProfiles.Select(x=>x.Id));
    foreach(var profile in TunnelProfiles){profile.Validate();if(!Hosts.Any(h=>h.Id==profile.HostId&&h.Protocol==ConnectionProtocol.Ssh))throw new ArgumentException("A tunnel profile must reference an existing SSH host.");}
    Dictionary<Guid,HostGroup> byId = Groups.ToDictionary(x => x.Id);
    foreach(HostGroup group in Groups) {
      Required(group.Name,"Group name"); var seen=new HashSet<Guid>{group.Id};
      // The walk climbs the parent links, and seen starts with the group's own ID. For example, if
      // A's parent is B and B's parent is A, the walk adds B, then fails to add A and reports a
      // cycle. A group that is its own parent fails on the first step.
      for(Guid? parent=group.ParentId;parent is not null;parent=byId[parent.Value].ParentId) { if(!seen.Add(parent.Value))throw new ArgumentException("Group tree contains a cycle.");
        // A missing parent throws here, before the loop's update step looks up that ID.
        if(!byId.TryGetValue(parent.Value,out HostGroup? node))throw new ArgumentException("Parent group does not exist."); }
    }
    foreach(Credential credential in Credentials) credential.Validate();
    foreach(Host host in Hosts) { Required(host.Name,"Host name");Required(host.Address,"Host address");Required(host.Username,"Username");
      // Enum.IsDefined rejects protocol values cast from integers that no enum member defines.
      if(host.Address.Any(char.IsWhiteSpace)||host.Port is < 1 or > 65535||!Enum.IsDefined(host.Protocol))throw new ArgumentException("Invalid host address, port or protocol.");
      if(host.GroupId is Guid gid&&!byId.ContainsKey(gid))throw new ArgumentException("Host group does not exist.");
      // ResolveJumpRoute throws if the jump host or its credential is missing, so each jump
      // reference is checked here.
      if(host.CredentialId is Guid credential&&!Credentials.Any(x=>x.Id==credential))throw new ArgumentException("Host credential does not exist.");if(host.JumpHostId!=null)ResolveJumpRoute(host);
    }
    foreach(Macro macro in Macros) { Required(macro.Name,"Macro name");if(macro.Steps is null)throw new ArgumentException("Macro steps are required.");
      // A sequence macro keeps its commands in its steps, so Command must be empty. Reading the
      // parameters surfaces any template errors.
      if(macro.IsSequence) { if (macro.Command!="")throw new ArgumentException("Sequence macros cannot also contain a separate command."); MacroSequenceTemplate.GetParameters(macro); continue; }
      Required(macro.Command,"Command"); if(macro.Parameterized)MacroTemplate.GetParameters(macro.Command);
    }
  }
  static void Required(string value,string name) { if(string.IsNullOrWhiteSpace(value))throw new ArgumentException(name+" is required."); }
  static void Unique(IEnumerable<Guid> ids) { Guid[] all=ids.ToArray(); if(all.Contains(Guid.Empty)||all.Distinct().Count()!=all.Length)throw new ArgumentException("IDs must be unique and non-empty."); }
}
public static class WorkspaceEditing {
  /// <summary>
  /// Tunnel profiles for the host are removed with it. Hosts that use this host as their jump host
  /// block the removal.
  /// </summary>
  public static Workspace RemoveHost(this Workspace workspace,Guid id){if(!workspace.Hosts.Any(x=>x.Id==id))throw new ArgumentException("Host no longer exists.");if(workspace.Hosts.Any(host=>host.JumpHostId==id))throw new ArgumentException("This host is still used as an SSH jump host. Update its dependent hosts before deleting it.");Host[] hosts=workspace.Hosts.Where(x=>x.Id!=id).ToArray();return workspace with{Hosts=hosts,TunnelProfiles=workspace.TunnelProfiles.Where(x=>x.HostId!=id).ToArray()};}

  /// <summary>
  /// Any profile with the same ID is removed and the new profile is appended, so an update moves it
  /// to the end. The whole workspace is then validated.
  /// </summary>
  public static Workspace UpsertTunnelProfile(this Workspace workspace, TunnelProfile profile) { ArgumentNullException.ThrowIfNull(profile); Workspace next=workspace with{TunnelProfiles=[..workspace.TunnelProfiles.Where(x => x.Id != profile.Id),profile]}; next.Validate(); return next; }
  public static Workspace RemoveTunnelProfile(this Workspace workspace, Guid id) { if(!workspace.TunnelProfiles.Any(x=>x.Id==id))throw new ArgumentException("Tunnel profile no longer exists.");var next=workspace with{TunnelProfiles=workspace.TunnelProfiles.Where(x=>x.Id!=id).ToArray()};next.Validate();return next;}
public static Workspace RemoveCredential(this Workspace workspace, Guid id) { if(!workspace.Credentials.Any(c=>c.Id==id))throw new ArgumentException("Credential no longer exists.");if(workspace.Hosts.Any(h=>h.CredentialId==id))throw new ArgumentException("This credential is still used by a host."); return workspace with{Credentials=workspace.Credentials.Where(c=>c.Id!=id).ToArray()}; }
  public static Workspace RemoveGroup(this Workspace workspace, Guid id) {
    // Only direct child groups and hosts are checked. Deeper descendants belong to those children,
    // so they block the removal through them.
    if(!workspace.Groups.Any(x=>x.Id==id))throw new ArgumentException("Group no longer exists.");if(workspace.Groups.Any(x=>x.ParentId==id)||workspace.Hosts.Any(x=>x.GroupId==id))throw new ArgumentException("Move or delete the group's hosts and child groups before deleting it.");
    return workspace with { Groups = workspace.Groups.Where(x=>x.Id!=id).ToArray() };
  }
  /// <summary>
  /// No existence check is made, so an unknown ID returns an unchanged copy.
  /// </summary>
  public static Workspace RemoveMacro(this Workspace workspace, Guid id) => workspace with { Macros = workspace.Macros.Where(x=>x.Id!=id).ToArray() };
}
