/*
 * Checks the three-way workspace merge and the offline cache. WorkspaceRecovery compares a basis
 * and the local copy against a newer server copy, and lists record conflicts that must be resolved
 * before Apply. The plan is bound to the server state it reviewed. OfflineVaultCache keeps one
 * encrypted snapshot file, which reads back only for the same server and workspace.
 */
using Dravonor.Core;

namespace Dravonor.Tests.Core;

public class RecoveryAndCacheTests
{
    [Fact]
    public void RecoveryMergesIndependentEditsAndTakesTheChosenSideOfAConflict()
    {
        // The basis has hosts a and b. Locally a is renamed and c is added; on the server a is
        // renamed differently and b's port changes.
        Host a = Fx.Ssh("a"), b = Fx.Ssh("b");
        var basis = Fx.Ws(hosts: [a, b]);
        var added = Fx.Ssh("c");
        var local = Fx.Ws(hosts: [a with { Name = "a-local" }, b, added]);
        var server = Fx.Ws(hosts: [a with { Name = "a-server" }, b with { Port = 2222 }]);

        var plan = new WorkspaceRecovery(basis, local).Review(server);
        var conflict = Assert.Single(plan.RecordConflicts);
        // Only host a was updated on both sides, so it is the single conflict. The independent
        // changes to b and c are not conflicts.
        Assert.Equal((new RecoveryRecord("Host", a.Id), "update", "update"), (conflict.Record, conflict.LocalOperation, conflict.ServerOperation));
        Assert.False(plan.CanApply);
        Assert.Throws<InvalidOperationException>(() => plan.Apply(server));

        // Whichever side is chosen for a, b keeps the server's port 2222 and c keeps the local
        // addition.
        var keepLocal = plan.Resolve(new Dictionary<RecoveryRecord, RecoveryChoice> { [conflict.Record] = RecoveryChoice.Local }).Apply(server);
        Assert.Equal(["a-local", "b", "c"], keepLocal.Hosts.Select(h => h.Name).Order());
        Assert.Equal(2222, keepLocal.Hosts.Single(h => h.Id == b.Id).Port);
        var keepServer = plan.Resolve(new Dictionary<RecoveryRecord, RecoveryChoice> { [conflict.Record] = RecoveryChoice.Server }).Apply(server);
        Assert.Equal(["a-server", "b", "c"], keepServer.Hosts.Select(h => h.Name).Order());
        // Applying against a server workspace other than the reviewed one throws, even after
        // resolution.
        Assert.Throws<InvalidOperationException>(() => plan.Resolve(new Dictionary<RecoveryRecord, RecoveryChoice> { [conflict.Record] = RecoveryChoice.Local }).Apply(keepServer));
    }

    [Fact]
    public void RecoveryTakesIdenticalEditsAndDeletionsButStopsOnBrokenCombinationsAndUnknownChoices()
    {
        var group = Fx.Group("Prod");
        Host a = Fx.Ssh("a"), b = Fx.Ssh("b");
        var basis = Fx.Ws([group], [a, b]);
        // Both sides made the same rename, which merges silently, and the local deletion of b is
        // applied.
        var local = Fx.Ws([group], [a with { Name = "same" }]);
        var server = Fx.Ws([group], [a with { Name = "same" }, b]);
        var merged = new WorkspaceRecovery(basis, local).Review(server).Apply(server);
        Assert.Equal([a.Id], merged.Hosts.Select(h => h.Id));

        var movedIntoGroup = Fx.Ws([group], [a with { GroupId = group.Id }, b]);
        var groupDeleted = Fx.Ws([], [a, b]);
        // The local side moves a into a group that the server deleted. This can't be applied, yet
        // it yields no record conflict, so a choice for a is refused as unknown.
        var broken = new WorkspaceRecovery(basis, movedIntoGroup).Review(groupDeleted);
        Assert.False(broken.CanApply);
        Assert.Empty(broken.RecordConflicts);
        Assert.Throws<ArgumentException>(() => broken.Resolve(new Dictionary<RecoveryRecord, RecoveryChoice> { [new("Host", a.Id)] = RecoveryChoice.Local }));
    }

    static readonly Uri Server = new("https://vault.example/team/");

    [Fact]
    public async Task OfflineCacheReadsBackItsSnapshotOnlyForTheSameServerAndWorkspace()
    {
        // The temporary directory is removed in the finally block even when an assertion fails.
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var cache = new OfflineVaultCache(directory);
            var workspaceId = Guid.NewGuid();
            // A cache with nothing written returns null rather than throwing.
            Assert.Null(await cache.ReadAsync(Server, workspaceId));
            var envelope = Vault.Encrypt(Fx.Ws(hosts: [Fx.Ssh("web")]), Vault.NewKey(), workspaceId);
            await cache.WriteAsync(Server, workspaceId, new VaultSnapshot(7, envelope));

            var back = await cache.ReadAsync(Server, workspaceId);
            Assert.Equal((7L, envelope, workspaceId), (back!.Revision, back.Envelope, back.WorkspaceId));
            // The snapshot is stored as a single file with this fixed name.
            Assert.Equal(["offline-vault.json"], Directory.GetFiles(directory).Select(Path.GetFileName));
            // A snapshot for another workspace or server is an error, not a miss.
            await Assert.ThrowsAsync<InvalidDataException>(() => cache.ReadAsync(Server, Guid.NewGuid()));
            await Assert.ThrowsAsync<InvalidDataException>(() => cache.ReadAsync(new Uri("https://other.example/team"), workspaceId));
            // A zero revision with no envelope is refused, and so is a plain http server address.
            await Assert.ThrowsAsync<ArgumentException>(() => cache.WriteAsync(Server, workspaceId, new VaultSnapshot(0, null)));
            await Assert.ThrowsAsync<ArgumentException>(() => cache.WriteAsync(new Uri("http://vault.example/"), workspaceId, new VaultSnapshot(7, envelope)));
            await cache.DeleteAsync();
            Assert.Null(await cache.ReadAsync(Server, workspaceId));
        }
        finally { Directory.Delete(directory, true); }
    }
}
