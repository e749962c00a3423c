using System.Text.Json;
using Dravonor.Core;

namespace Dravonor.Tests.Core;

public class BatchTests
{
    [Fact]
    public void ResultExportWritesEveryFinishedHostAndMovesACancelledResultToPrevious()
    {
        Host a = Fx.Ssh("a"), b = Fx.Ssh("b"), c = Fx.Ssh("c");
        var truncated = new string('x', 32 * 1024) + BatchResultExport.TruncationMarker;
        var cancelled = new BatchProgress(c.Id, BatchHostState.Canceled) { PartialOutput = new("half", "") }
            .PreservePreviousResult(new BatchProgress(c.Id, BatchHostState.Failed, new(c.Id, 1, "old", "")));
        BatchProgress[] progress = [new(a.Id, BatchHostState.Succeeded, new(a.Id, 0, truncated, "")), new(b.Id, BatchHostState.Failed, new(b.Id, null, "", "refused")), cancelled];

        var json = BatchResultExport.Create(Guid.NewGuid(), 4, "uptime", [a, b, c], progress, DateTimeOffset.UnixEpoch);
        var hosts = JsonDocument.Parse(json).RootElement.GetProperty("hosts");
        Assert.Equal(["Succeeded", "Failed", "Canceled"], hosts.EnumerateArray().Select(h => h.GetProperty("state").GetString()));
        Assert.True(hosts[0].GetProperty("currentResult").GetProperty("stdout").GetProperty("displayTruncated").GetBoolean());
        Assert.Equal(JsonValueKind.Null, hosts[1].GetProperty("currentResult").GetProperty("exitCode").ValueKind);
        Assert.Equal(JsonValueKind.Null, hosts[2].GetProperty("currentResult").ValueKind);
        Assert.Equal(("old", "half"), (hosts[2].GetProperty("previousResult").GetProperty("stdout").GetProperty("value").GetString(), hosts[2].GetProperty("currentPartialOutput").GetProperty("stdout").GetProperty("value").GetString()));
    }

    [Theory]
    [InlineData(BatchHostState.Running, 0)]
    [InlineData(BatchHostState.Succeeded, 1)]
    [InlineData(BatchHostState.Failed, 0)]
    [InlineData(BatchHostState.Succeeded, -1)]
    public void ResultExportRefusesUnfinishedMismatchedOrOversizedResults(BatchHostState state, int exitCode)
    {
        var host = Fx.Ssh("a");
        var output = exitCode < 0 ? new string('x', 32 * 1024 + 1) : "";
        var progress = new BatchProgress(host.Id, state, new(host.Id, Math.Max(0, exitCode), output, ""));
        Assert.Throws<ArgumentException>(() => BatchResultExport.Create(Guid.NewGuid(), 1, "ls", [host], [progress], DateTimeOffset.UnixEpoch));
    }

    [Fact]
    public void ResultExportNeedsOneStateForEachSshHost()
    {
        Host a = Fx.Ssh("a"), desk = Fx.Rdp("desk");
        var done = new BatchProgress(a.Id, BatchHostState.Succeeded, new(a.Id, 0, "", ""));
        Assert.Throws<ArgumentException>(() => BatchResultExport.Create(Guid.NewGuid(), 1, "ls", [a, Fx.Ssh("b")], [done], DateTimeOffset.UnixEpoch));
        Assert.Throws<ArgumentException>(() => BatchResultExport.Create(Guid.NewGuid(), 1, "ls", [desk], [done with { HostId = desk.Id }], DateTimeOffset.UnixEpoch));
        Assert.Throws<ArgumentException>(() => BatchResultExport.Create(Guid.NewGuid(), 1, "ls", [a], [done with { Result = done.Result! with { HostId = desk.Id } }], DateTimeOffset.UnixEpoch));
    }

    [Fact]
    public void PreviousResultIsKeptOnlyForTheSameHostWithoutANewResult()
    {
        var id = Guid.NewGuid();
        var finished = new BatchProgress(id, BatchHostState.Failed, new(id, 2, "", "boom"));
        Assert.Equal(finished.Result, new BatchProgress(id, BatchHostState.Queued).PreservePreviousResult(finished).Result);
        Assert.Null(new BatchProgress(Guid.NewGuid(), BatchHostState.Queued).PreservePreviousResult(finished).Result);
        var fresh = new BatchProgress(id, BatchHostState.Succeeded, new(id, 0, "ok", ""));
        Assert.Equal(fresh, fresh.PreservePreviousResult(finished));
    }

    [Fact]
    public async Task SequentialLaunchConnectsInOrderReportsFailuresAndStopsOnCancelOrInvalidTarget()
    {
        var log = new List<string>();
        Task Connect(string t) { log.Add(t); return t == "bad" ? Task.FromException(new IOException()) : Task.CompletedTask; }
        Task Dismiss() { log.Add("-"); return Task.CompletedTask; }

        var failed = await SequentialConnectionLaunch.RunAsync(["a", "bad", "c"], _ => { }, Connect, Dismiss, CancellationToken.None);
        Assert.Equal(["bad"], failed);
        Assert.Equal(["a", "-", "bad", "-", "c", "-", "-"], log);

        log.Clear();
        await Assert.ThrowsAsync<ArgumentException>(() => SequentialConnectionLaunch.RunAsync(["a", "x"], t => { if (t == "x") throw new ArgumentException(); }, Connect, Dismiss, CancellationToken.None));
        Assert.Equal(["a", "-", "-"], log);

        using var cts = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SequentialConnectionLaunch.RunAsync(["a", "b"], _ => { }, t => { cts.Cancel(); return Task.CompletedTask; }, Dismiss, cts.Token));
        await Assert.ThrowsAsync<OperationCanceledException>(() => SequentialConnectionLaunch.RunAsync(["a"], _ => { }, _ => throw new OperationCanceledException(), Dismiss, CancellationToken.None));
    }
}
