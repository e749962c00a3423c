/*
 * Checks the terminal broadcast end to end: arming targets, sending text and key input to all of
 * them, running macro sequences with progress reports, output waits, delays and cancellation, and
 * disarming when a target fails. Session records what each target is sent and appends the same
 * text plus a fixed reply to every output wait it has opened. A WaitForOutput step therefore
 * passes only on sessions whose echo or reply contains the literal. Target selection counts and
 * filtering, and named presets that round-trip through JSON, are covered as well.
 */
using Dravonor.Core;

namespace Dravonor.Tests.Core;

public class BroadcastTests
{
    /// <summary>A stand-in session: records input and echoes it, plus a reply, into its output waits.</summary>
    sealed class Session(string reply = "")
    {
        /// <summary>
        /// Holds every text sent, in delivery order. Nothing is added when the send throws.
        /// </summary>
        public readonly List<string> Sent = [];
        /// <summary>
        /// Waits stay in the list after their step ends and keep receiving later input. A wait only
        /// sees text sent after it was opened, so a passing WaitForOutput step needs its wait begun
        /// before the preceding command goes out.
        /// </summary>
        readonly List<TerminalOutputWait> waits = [];
        /// <summary>
        /// When set, the send delegate throws IOException before recording anything, which produces
        /// a failure on a single target.
        /// </summary>
        public bool Broken;
        /// <summary>
        /// Each call gets a fresh Guid, so two targets built from one session have distinct ids but
        /// share Sent and the waits. The cancellation token is ignored.
        /// </summary>
        public TerminalBroadcastTarget Target(string name) => new(Guid.NewGuid(), name, (text, _) =>
        {
            if (Broken) throw new IOException("closed");
            Sent.Add(text);
            foreach (var wait in waits) wait.Append(text + reply);
            return Task.CompletedTask;
        }) { BeginOutputWait = literal => { var wait = new TerminalOutputWait(literal); waits.Add(wait); return wait; } };
    }

    [Fact]
    public async Task ArmedBroadcastSendsInputAndRunsASequenceOnEveryTarget()
    {
        // Both replies contain "done", so the WaitForOutput step below is satisfied on both
        // targets.
        Session a = new("build done\r\n$ "), b = new("done\r\n");
        var keys = new List<TerminalInput>();
        using var broadcast = new TerminalBroadcast();
        broadcast.Arm([a.Target("a"), b.Target("b")]);
        await broadcast.SendAsync("uptime\r");
        // Targets that take text are expected to receive this key as the escape sequence asserted
        // below.
        await broadcast.SendAsync(new TerminalInput.Key(38));
        Assert.Equal(["uptime\r", "\x1b[A"], a.Sent);
        Assert.Equal(a.Sent, b.Sent);

        var progress = new List<MacroSequenceProgress>();
        // Command text is normalised: "make\r\n" arrives as "make\r" and "ls" as "ls\r". The wait
        // and delay send nothing. Each of the four steps reports twice, first undelivered and then
        // delivered, so there are 8 progress entries.
        await broadcast.SendSequenceAsync([new(MacroStepKind.Command, "make\r\n", 0), new(MacroStepKind.WaitForOutput, "done", 1000), new(MacroStepKind.Delay, "", 20), new(MacroStepKind.Command, "ls", 0)], progress: progress.Add);
        Assert.Equal(["uptime\r", "\x1b[A", "make\r", "ls\r"], b.Sent);
        Assert.Equal(8, progress.Count);
        Assert.Equal([(0, false), (0, true), (1, false), (1, true)], progress.Take(4).Select(p => (p.StepIndex, p.Delivered)));
        // A sequence that completes leaves the broadcast armed.
        Assert.True(broadcast.IsArmed);

        // ForInput targets receive TerminalInput values rather than encoded text, so the key is
        // recorded unchanged.
        var typed = TerminalBroadcastTarget.ForInput(Guid.NewGuid(), "typed", (input, _) => { keys.Add(input); return Task.CompletedTask; });
        broadcast.SetTargets([typed]);
        // Replacing the targets disarms, and input must be armed again before it is sent.
        Assert.False(broadcast.IsArmed);
        // With no argument, Arm re-arms the current targets. It throws when none have been set.
        broadcast.Arm();
        await broadcast.SendAsync(new TerminalInput.Key(38));
        Assert.Equal([new TerminalInput.Key(38)], keys);
    }

    [Fact]
    public async Task BroadcastRefusesUnarmedOrMouseInputAndDisarmsOnFailure()
    {
        Session good = new(), bad = new() { Broken = true };
        var badTarget = bad.Target("bad");
        using var broadcast = new TerminalBroadcast();
        await Assert.ThrowsAsync<InvalidOperationException>(() => broadcast.SendAsync("ls"));
        Assert.Throws<InvalidOperationException>(() => broadcast.Arm());
        // A target with an empty name makes the whole target list invalid.
        Assert.Throws<ArgumentException>(() => broadcast.SetTargets([good.Target("a"), good.Target("")]));
        broadcast.Arm([good.Target("good"), badTarget]);
        // Mouse input is refused even while armed, and the refusal does not disarm, because the
        // next send still reaches the targets.
        await Assert.ThrowsAsync<ArgumentException>(() => broadcast.SendAsync(new TerminalInput.Mouse(1, 1, 0, TerminalMouseAction.Press)));
        // The good target still gets the text. The exception lists only the failing id, and the
        // broadcast ends up disarmed.
        var failure = await Assert.ThrowsAsync<TerminalBroadcastException>(() => broadcast.SendAsync("ls"));
        Assert.Equal([badTarget.Id], failure.FailedTargetIds);
        Assert.Equal(["ls"], good.Sent);
        Assert.False(broadcast.IsArmed);
    }

    [Fact]
    public async Task SequenceWaitsTimeOutAndNeedEveryTargetToWatchOutput()
    {
        using var broadcast = new TerminalBroadcast();
        MacroStep[] steps = [new(MacroStepKind.Command, "make", 0), new(MacroStepKind.WaitForOutput, "done", 50)];
        // Target b only ever sees "make" and "failed", so the 50 ms wait expires. The timeout also
        // disarms.
        broadcast.Arm([new Session("done").Target("a"), new Session("failed").Target("b")]);
        await Assert.ThrowsAsync<TimeoutException>(() => broadcast.SendSequenceAsync(steps));
        Assert.False(broadcast.IsArmed);

        // The with-expression removes the target's ability to watch output, so a sequence
        // containing a wait is refused. This refusal does not disarm: otherwise the next sequence
        // would fail with InvalidOperationException instead of being cancelled.
        broadcast.Arm([new Session().Target("a") with { BeginOutputWait = null }]);
        await Assert.ThrowsAsync<InvalidOperationException>(() => broadcast.SendSequenceAsync(steps));
        using var cts = new CancellationTokenSource();
        // The 10 s delay is cancelled while running. ThrowsAnyAsync also accepts derived types
        // such as TaskCanceledException.
        var sequence = broadcast.SendSequenceAsync([new(MacroStepKind.Delay, "", 10_000)], cts.Token);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => sequence);
        Assert.False(broadcast.IsArmed);
    }

    [Fact]
    public void TargetSelectionCountsOnlyConnectedTargetsAndChangesTheMatchingOnes()
    {
        // Read the first flag as connected and the second as included. Connected entries are a and
        // b, giving 2. Of those, only a is included, giving 1. c is the single unavailable entry.
        TerminalSelectionEntry a = new(Guid.Parse("11111111-1111-1111-1111-111111111111"), "web-1", true, true),
            b = new(Guid.Parse("22222222-2222-2222-2222-222222222222"), "web-2", true, false), c = new(Guid.Parse("33333333-3333-3333-3333-333333333333"), "db", false, true);
        var selection = new TerminalTargetSelection([a, b, c]);
        Assert.Equal((2, 1, 1), (selection.ConnectedCount, selection.IncludedCount, selection.UnavailableCount));
        // Matching trims the query and ignores case when comparing against names.
        Assert.Equal([a, b], selection.Matching(" WEB "));
        // A prefix of the id's text also matches.
        Assert.Equal([c], selection.Matching(c.Id.ToString()[..8]));
        // The return value is the set left excluded. Starting from b as the only excluded entry:
        // including web clears it, excluding web gives {a, b}, and excluding db gives {b, c}. The
        // last result shows each call starts from the constructed state, not from the previous
        // call.
        Assert.Equal(new HashSet<Guid>(), selection.ChangeMatching("web", true));
        Assert.Equal(new HashSet<Guid> { a.Id, b.Id }, selection.ChangeMatching("web", false));
        Assert.Equal(new HashSet<Guid> { b.Id, c.Id }, selection.ChangeMatching("db", false));
    }

    [Fact]
    public void PresetsRoundTripAsJsonAndResolveToConnectedSessionsOfTheirHosts()
    {
        Guid web = Guid.NewGuid(), db = Guid.NewGuid();
        var presets = new BroadcastTargetPresets();
        presets.Save("Prod", [web]);
        // Names compare trimmed and case-insensitively, so this replaces "Prod" in place, takes
        // the new spelling and keeps its position ahead of "Lab".
        presets.Save(" prod ", [web, db]);
        presets.Save("Lab", [db]);
        var loaded = BroadcastTargetPresets.Load(presets.Serialize());
        Assert.Equal([("prod", 2), ("Lab", 1)], loaded.Items.Select(p => (p.Name, p.HostIds.Length)));

        PresetSession[] sessions = [new(Guid.NewGuid(), web, true), new(Guid.NewGuid(), db, false), new(Guid.NewGuid(), Guid.NewGuid(), true)];
        // Only connected sessions of the preset's hosts resolve. The db session is disconnected
        // and the third belongs to another host.
        Assert.Equal(new HashSet<Guid> { sessions[0].Id }, BroadcastTargetPresets.Resolve(loaded.Items[0], sessions));
        Assert.Throws<ArgumentException>(() => BroadcastTargetPresets.Resolve(loaded.Items[0], [sessions[0], sessions[0]]));

        // Names differing only in case, or an empty host list, make Load discard everything
        // instead of throwing.
        Assert.Empty(BroadcastTargetPresets.Load($"[{{\"Name\":\"a\",\"HostIds\":[\"{web}\"]}},{{\"Name\":\"A\",\"HostIds\":[\"{db}\"]}}]").Items);
        Assert.Empty(BroadcastTargetPresets.Load("[{\"Name\":\"a\",\"HostIds\":[]}]").Items);
        Assert.Throws<ArgumentException>(() => presets.Save("x", [web, web]));
        // Together with prod and Lab this makes 20 presets. Re-saving Lab replaces it, a 21st new
        // name is refused, and removing "LAB" case-insensitively frees a slot.
        for (var i = 0; i < 18; i++) presets.Save($"p{i}", [web]);
        presets.Save("Lab", [web]);
        Assert.Throws<ArgumentException>(() => presets.Save("one more", [web]));
        presets.Remove("LAB");
        presets.Save("one more", [web]);
    }
}
