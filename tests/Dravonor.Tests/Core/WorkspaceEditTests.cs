/*
 * Covers the plan-then-apply editing model for workspaces. Move, folder and
 * credential-reassignment plans are computed against one workspace snapshot, report counts and
 * paths, and refuse to apply to any other snapshot. Removal and upsert methods return new
 * workspaces and throw while something still depends on the item. Validate rejects structurally
 * broken data. Jump route resolution and connection snapshot checks confirm that a connection's
 * host, credential and route still match the workspace.
 */
using Dravonor.Core;

namespace Dravonor.Tests.Core;

public class WorkspaceEditTests
{
    [Fact]
    public void HostMovePlanMovesOnlyHostsOutsideTheDestinationAndRefusesAStaleWorkspace()
    {
        HostGroup prod = Fx.Group("Prod"), web = Fx.Group("Web", prod);
        Host a = Fx.Ssh("a", group: prod.Id), b = Fx.Ssh("b", group: web.Id);
        var workspace = Fx.Ws([prod, web], [a, b]);

        // Host a sits in Prod and b already in Web, so moving both to Web moves one host and
        // leaves one unchanged.
        var plan = HostMovePlan.Create(workspace, [a.Id, b.Id], web.Id);
        var moved = plan.Apply(workspace);

        Assert.Equal((1, 1), (plan.MovedCount, plan.UnchangedCount));
        // The destination is shown as its folder path followed by the group id in D format.
        Assert.Equal($"Prod / Web [{web.Id:D}]", plan.Rows[0].DestinationGroup);
        Assert.All(moved.Hosts, h => Assert.Equal(web.Id, h.GroupId));
        // The plan is bound to the workspace it was made from, so applying it to the result throws
        // as stale.
        Assert.Throws<InvalidOperationException>(() => plan.Apply(moved));
    }

    [Fact]
    public void HostMovePlanRefusesNameClashesMissingTargetsAndBadSelections()
    {
        var prod = Fx.Group("Prod");
        // Host names clash ignoring case: moving "web" into Prod, which holds "WEB", is refused.
        Host a = Fx.Ssh("web"), b = Fx.Ssh("WEB", group: prod.Id);
        var workspace = Fx.Ws([prod], [a, b]);
        Assert.Throws<ArgumentException>(() => HostMovePlan.Create(workspace, [a.Id], prod.Id));
        Assert.Throws<ArgumentException>(() => HostMovePlan.Create(workspace, [a.Id], Guid.NewGuid()));
        // A selection listing the same host twice is refused, as is an unknown host id on the next
        // line. A null destination is passed in both cases.
        Assert.Throws<ArgumentException>(() => HostMovePlan.Create(workspace, [a.Id, a.Id], null));
        Assert.Throws<ArgumentException>(() => HostMovePlan.Create(workspace, [Guid.NewGuid()], null));
    }

    [Fact]
    public void FolderEditPlanCreatesAndMovesFoldersAndRefusesAStaleWorkspace()
    {
        HostGroup prod = Fx.Group("Prod"), web = Fx.Group("Web", prod), lab = Fx.Group("Lab");
        var workspace = Fx.Ws([prod, web, lab], [Fx.Ssh("a", group: web.Id)]);

        // A null folder id creates a new folder; the name is trimmed from "  Db " to "Db" and
        // placed under Prod.
        var created = FolderEditPlan.Create(workspace, null, "  Db ", prod.Id).Apply(workspace);
        Assert.Contains(created.Groups, g => g.Name == "Db" && g.ParentId == prod.Id);

        var move = FolderEditPlan.Create(workspace, prod.Id, "Prod", lab.Id);
        // Moving Prod under Lab carries one descendant folder (Web) and one host (a, held in Web).
        // The new path reads "Lab / Prod" with Prod's id.
        Assert.Equal((1, 1, $"Lab / Prod [{prod.Id:D}]"), (move.DescendantFolders, move.AffectedHosts, move.NewPath));
        Assert.Equal(lab.Id, move.Apply(workspace).Groups.Single(g => g.Id == prod.Id).ParentId);
        // created is a different snapshot from the one move was planned on, so applying there
        // throws.
        Assert.Throws<InvalidOperationException>(() => move.Apply(created));
    }

    [Fact]
    public void FolderEditPlanRefusesCyclesSiblingNameClashesAndBadNames()
    {
        HostGroup prod = Fx.Group("Prod"), web = Fx.Group("Web", prod), lab = Fx.Group("Lab");
        var workspace = Fx.Ws([prod, web, lab]);
        // A folder cannot become a child of itself or of any descendant, so Prod and Web are both
        // excluded.
        Assert.Equal(new HashSet<Guid> { prod.Id, web.Id }, FolderEditPlan.ExcludedParents(workspace, prod.Id));
        Assert.Equal([lab.Id], FolderEditPlan.ParentChoices(workspace, FolderEditPlan.ExcludedParents(workspace, prod.Id)).Select(c => c.Id));
        // Moving Prod under its own child Web would form a cycle.
        Assert.Throws<ArgumentException>(() => FolderEditPlan.Create(workspace, prod.Id, "Prod", web.Id));
        // Renaming Lab to "prod" at the root clashes with sibling "Prod" ignoring case. A blank
        // name on the next line is refused.
        Assert.Throws<ArgumentException>(() => FolderEditPlan.Create(workspace, lab.Id, "prod", null));
        Assert.Throws<ArgumentException>(() => FolderEditPlan.Create(workspace, null, " ", null));
    }

    [Fact]
    public void CredentialReassignmentMovesDirectHostsAndReportsJumpDependents()
    {
        Credential old = Fx.Pw("old"), fresh = Fx.Pw("fresh");
        var jump = Fx.Ssh("jump", cred: old);
        var target = Fx.Ssh("target", cred: fresh, jump: jump.Id);
        // target uses fresh directly but reaches the network through jump, which uses old.
        var workspace = Fx.Ws(hosts: [target, jump], creds: [old, fresh]);

        var usage = CredentialUsage.Read(workspace, old.Id);
        // jump is a direct user of old. target only depends on it through its jump host, so it is
        // reported with IsDirect false. jump is listed first even though the workspace holds
        // target first.
        Assert.Equal([(jump.Id, true), (target.Id, false)], usage.Select(r => (r.HostId, r.IsDirect)));

        var plan = CredentialReassignmentPlan.Create(workspace, old.Id, fresh.Id);
        var updated = plan.Apply(workspace);
        // Only jump changes credential; target's dependency through jump is counted separately.
        Assert.Equal((1, 1), (plan.ChangedCount, plan.JumpDependencyCount));
        Assert.All(updated.Hosts, h => Assert.Equal(fresh.Id, h.CredentialId));
        Assert.Throws<InvalidOperationException>(() => plan.Apply(updated));
        Assert.Throws<ArgumentException>(() => CredentialReassignmentPlan.Create(workspace, old.Id, old.Id));
        // Reassigning in the same direction again finds no users of old and is refused.
        Assert.Throws<ArgumentException>(() => CredentialReassignmentPlan.Create(updated, old.Id, fresh.Id));
    }

    [Fact]
    public void RemovalsRefuseWhatIsStillInUse()
    {
        var cred = Fx.Pw();
        HostGroup prod = Fx.Group("Prod"), empty = Fx.Group("Empty");
        var jump = Fx.Ssh("jump", group: prod.Id, cred: cred);
        var target = Fx.Ssh("target", jump: jump.Id);
        var macro = new Macro(Guid.NewGuid(), "uptime", "uptime");
        var workspace = Fx.Ws([prod, empty], [jump, target], [cred], [macro]);

        // Each of these is still in use: jump by target's route, Prod by jump, and cred by jump.
        // An unknown host id is refused as well.
        Assert.Throws<ArgumentException>(() => workspace.RemoveHost(jump.Id));
        Assert.Throws<ArgumentException>(() => workspace.RemoveGroup(prod.Id));
        Assert.Throws<ArgumentException>(() => workspace.RemoveCredential(cred.Id));
        Assert.Throws<ArgumentException>(() => workspace.RemoveHost(Guid.NewGuid()));
        // Removing in dependency order (the route user first, then its jump host, then that host's
        // credential and folder) lets every step pass and empties the workspace.
        var pruned = workspace.RemoveHost(target.Id).RemoveHost(jump.Id).RemoveCredential(cred.Id).RemoveGroup(prod.Id).RemoveGroup(empty.Id).RemoveMacro(macro.Id);
        Assert.Equal(0, pruned.Hosts.Length + pruned.Groups.Length + pruned.Credentials.Length + pruned.Macros.Length);
    }

    [Fact]
    public void TunnelProfilesAreUpsertedValidatedAndDroppedWithTheirHost()
    {
        var host = Fx.Ssh("web");
        var workspace = Fx.Ws(hosts: [host, Fx.Rdp("desk")]);
        var profile = new TunnelProfile(Guid.NewGuid(), host.Id, "db", "db.internal", 5432, 15432);

        // Upsert replaces by id, so the second call renames the one profile instead of adding
        // another.
        var added = workspace.UpsertTunnelProfile(profile).UpsertTunnelProfile(profile with { Name = "postgres" });
        Assert.Equal("postgres", Assert.Single(added.TunnelProfiles).Name);
        Assert.Empty(added.RemoveTunnelProfile(profile.Id).TunnelProfiles);
        // Removing a host also drops the tunnel profiles that point at it.
        Assert.Empty(added.RemoveHost(host.Id).TunnelProfiles);
        Assert.Throws<ArgumentException>(() => added.RemoveTunnelProfile(Guid.NewGuid()));
        // A profile attached to the RDP host is refused, and the same profile switched to Socks
        // mode is refused too.
        Assert.Throws<ArgumentException>(() => workspace.UpsertTunnelProfile(profile with { HostId = workspace.Hosts[1].Id }));
        Assert.Throws<ArgumentException>(() => workspace.UpsertTunnelProfile(profile with { Mode = TunnelMode.Socks }));
    }

    [Theory]
    [InlineData("cycle")]
    [InlineData("missing parent")]
    [InlineData("duplicate id")]
    [InlineData("missing credential")]
    [InlineData("spaced address")]
    [InlineData("sequence with command")]
    [InlineData("bad template")]
    public void ValidateRejectsBrokenWorkspaces(string fault)
    {
        // b's parent is a, so each case breaks exactly one rule against an otherwise normal
        // workspace.
        HostGroup a = Fx.Group("A"), b = Fx.Group("B", a);
        var host = Fx.Ssh("web");
        var workspace = fault switch
        {
            "cycle" => Fx.Ws([a with { ParentId = b.Id }, b]),
            "missing parent" => Fx.Ws([b]),
            "duplicate id" => Fx.Ws(hosts: [host, host with { Name = "copy" }]),
            "missing credential" => Fx.Ws(hosts: [host with { CredentialId = Guid.NewGuid() }]),
            "spaced address" => Fx.Ws(hosts: [host with { Address = "web example" }]),
            "sequence with command" => Fx.Ws(macros: [new Macro(Guid.NewGuid(), "m", "ls") { Steps = [new(MacroStepKind.Command, "ls", 0)] }]),
            _ => Fx.Ws(macros: [new Macro(Guid.NewGuid(), "m", "ls {{", true)]),
        };
        Assert.ThrowsAny<ArgumentException>(workspace.Validate);
    }

    [Fact]
    public void JumpRoutesResolveAndConnectionSnapshotsMustStillMatch()
    {
        Credential jumpCred = Fx.Pw("jump"), cred = Fx.Pw();
        var jump = Fx.Ssh("jump", cred: jumpCred);
        var target = Fx.Ssh("target", cred: cred, jump: jump.Id);
        var promptOnly = Fx.Ssh("prompt");
        var workspace = Fx.Ws(hosts: [jump, target, promptOnly], creds: [jumpCred, cred]);

        var route = workspace.ResolveJumpRoute(target);
        // The route pairs the jump host with the jump host's own credential, not the target's. A
        // host with no jump resolves to null.
        Assert.Equal(new SshJumpRoute(jump, jumpCred), route);
        Assert.Null(workspace.ResolveJumpRoute(jump));
        workspace.ValidateConnectionSnapshot(target, cred, route);
        workspace.ValidateConnectionSnapshot(promptOnly, null, null, allowPromptOnlyTarget: true);

        // A target whose port differs from the stored host no longer matches the workspace, so
        // resolving throws.
        Assert.Throws<InvalidOperationException>(() => workspace.ResolveJumpRoute(target with { Port = 2222 }));
        // The snapshot check compares full values: a credential with a changed password, or a
        // missing route for a host that has a jump, is refused.
        Assert.Throws<InvalidOperationException>(() => workspace.ValidateConnectionSnapshot(target, cred with { Password = "old" }, route));
        Assert.Throws<InvalidOperationException>(() => workspace.ValidateConnectionSnapshot(target, cred, null));
        // A host with no credential passes only when allowPromptOnlyTarget is set.
        Assert.Throws<InvalidOperationException>(() => workspace.ValidateConnectionSnapshot(promptOnly, null));
        var bare = workspace with { Hosts = [jump with { CredentialId = null }, target, promptOnly] };
        // A jump host without a credential cannot form a route, which is refused as bad data
        // rather than as a stale snapshot.
        Assert.Throws<ArgumentException>(() => bare.ResolveJumpRoute(target));
    }
}
