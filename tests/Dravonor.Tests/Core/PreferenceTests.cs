/*
 * Covers small UI and scheduling policies: the inactivity lock and its wrapping idle counter,
 * update-check throttling, linked authentication cancellation, terminal paging, and the clamping
 * of layout preferences. Clock replaces real time so that elapsed durations can be advanced
 * exactly.
 */
using Dravonor.Core;

namespace Dravonor.Tests.Core;

public class PreferenceTests
{
    /// <summary>
    /// With TimestampFrequency set to TimeSpan ticks per second, each timestamp unit is one
    /// TimeSpan tick, so Advance can add by.Ticks directly.
    /// </summary>
    sealed class Clock : TimeProvider
    {
        public long Now;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => Now;
        public void Advance(TimeSpan by) => Now += by.Ticks;
    }

    [Fact]
    public void InactivityLockNeedsTheArmedTimerAndInputIdleBothPastTheLimit()
    {
        var clock = new Clock();
        var policy = new InactivityLockPolicy(clock);
        var five = TimeSpan.FromMinutes(5);
        // A policy that was never armed does not lock. Once armed, a call with no idle reading
        // locks at once.
        Assert.False(policy.ShouldLock(5, null));
        policy.Arm();
        Assert.True(policy.ShouldLock(5, null));
        // Right after Arm, the armed time is still zero, so five idle minutes alone are not
        // enough.
        Assert.False(policy.ShouldLock(5, five));
        clock.Advance(five);
        // After five minutes, 4:59 of idle does not lock and 5:00 does, so the limit is inclusive.
        // A 10-minute limit does not lock yet.
        Assert.False(policy.ShouldLock(5, five - TimeSpan.FromSeconds(1)));
        Assert.True(policy.ShouldLock(5, five));
        Assert.False(policy.ShouldLock(10, five));
        policy.Disarm();
        Assert.False(policy.ShouldLock(5, five));
        // The 32-bit millisecond counts wrap: from 2^32 − 10 round to 10 is 20 ms, not a negative
        // value.
        Assert.Equal(TimeSpan.FromMilliseconds(20), InactivityLockPolicy.WindowsIdleDuration(10, uint.MaxValue - 9));
    }

    [Fact]
    public void UpdateChecksRunOneAtATimeAndWaitLongerAfterSuccess()
    {
        var schedule = new UpdateCheckSchedule();
        var now = DateTimeOffset.UnixEpoch;
        Assert.True(schedule.TryStart(now));
        // While a check is running, even a manual start is refused.
        Assert.False(schedule.TryStart(now, manual: true));
        schedule.Complete(now, successful: false);
        // After a failure, a new start is refused at 4 minutes and allowed at 5. After a success,
        // an automatic start is still refused at 5 hours, but a manual one goes ahead.
        Assert.False(schedule.TryStart(now.AddMinutes(4)));
        Assert.True(schedule.TryStart(now.AddMinutes(5)));
        schedule.Complete(now, successful: true);
        Assert.False(schedule.TryStart(now.AddHours(5)));
        Assert.True(schedule.TryStart(now.AddHours(5), manual: true));
    }

    [Fact]
    public async Task AuthenticationCancelsWithAnyParentAndOnDisposal()
    {
        using var parent = new CancellationTokenSource();
        var auth = new AuthenticationCancellation(CancellationToken.None, parent.Token);
        var token = auth.Token;
        // Canceling the second linked token alone is enough to cancel the authentication token.
        parent.Cancel();
        Assert.True(token.IsCancellationRequested);
        await auth.DisposeAsync();

        var other = new AuthenticationCancellation();
        // Disposing cancels the source, and a parent that is already canceled gives a source that
        // is canceled from the start.
        await other.DisposeAsync();
        Assert.True(other.IsCancellationRequested);
        await using var already = new AuthenticationCancellation(new CancellationToken(true));
        Assert.True(already.IsCancellationRequested);
    }

    [Fact]
    public void ScrollTargetsPageByAViewportLessOneRowAndStayInRange()
    {
        // A page moves viewport − row = 300 − 20 = 280, so 100 becomes 380. From 600 the result is
        // capped at 1000 − 300 = 700, and paging up from 100 stops at 0.
        Assert.Equal(380, TerminalLocalControls.ScrollTarget(TerminalLocalAction.PageDown, 100, 300, 1000, 20));
        Assert.Equal(700, TerminalLocalControls.ScrollTarget(TerminalLocalAction.PageDown, 600, 300, 1000, 20));
        Assert.Equal(0, TerminalLocalControls.ScrollTarget(TerminalLocalAction.PageUp, 100, 300, 1000, 20));
        Assert.Equal(700, TerminalLocalControls.ScrollTarget(TerminalLocalAction.Latest, 0, 300, 1000, 20));
        // With a NaN extent, Latest falls back to 0.
        Assert.Equal(0, TerminalLocalControls.ScrollTarget(TerminalLocalAction.Latest, 50, 300, double.NaN, 20));
    }

    [Fact]
    public void LayoutPreferencesFallBackToDefaultsOutsideTheirRanges()
    {
        // A scrollback of 299 becomes 300. Pane heights outside 360–1200 become 0, and explorer
        // widths outside 240–560 become 280.
        Assert.Equal([0, 300, 5000], new[] { 0, 299, 5000 }.Select(TerminalScrollback.NormalizePreference));
        Assert.Equal([0, 360, 0], new[] { 359, 360, 1201 }.Select(TerminalPaneResize.NormalizePreference));
        Assert.Equal([280, 560, 280], new[] { 239, 560, 561 }.Select(ExplorerLayout.Normalize));
        Assert.Equal([240, 410, 240, 280], new[] { (800.0, 400.0), (900, 500), (900, 100), (2000, double.NaN) }.Select(p => ExplorerLayout.Fit(p.Item1, p.Item2)));

        var resize = new TerminalPaneResize();
        Assert.Null(resize.Update(10));
        resize.Begin(500);
        // Update adds its offset to the start of 500 and clamps to 360–1200: 1400 → 1200, 100 →
        // 360, and 520.4 rounds to 520. Before Begin and after End, Update returns null.
        Assert.Equal((1200, 360, 520), (resize.Update(900), resize.Update(-400), resize.Update(20.4)));
        resize.End();
        Assert.Null(resize.Update(10));
    }

    [Fact]
    public void RowHeightsRoundTripAndABadPreferenceFallsBackWhole()
    {
        // Parse always yields 64 slots, and Serialize of the first three reproduces the input.
        var heights = TerminalRowHeights.Parse("400,0,1200");
        Assert.Equal(64, heights.Length);
        Assert.Equal("400,0,1200", TerminalRowHeights.Serialize(heights.Take(3).ToArray()));
        // One bad entry, 359 or a value with a space, zeroes the whole result instead of only that
        // slot.
        Assert.All(TerminalRowHeights.Parse("400,359"), h => Assert.Equal(0, h));
        Assert.All(TerminalRowHeights.Parse("400, 500"), h => Assert.Equal(0, h));
        Assert.Equal([400, 300, 1200], TerminalRowHeights.Resolve(3, 916, heights));
        Assert.Throws<ArgumentException>(() => TerminalRowHeights.Serialize([100]));
        // Asking Resolve for zero rows is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => TerminalRowHeights.Resolve(0, 916, heights));
    }
}
