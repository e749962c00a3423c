namespace Dravonor.Core;

/// <summary>
/// Local idle-lock timing only; never saved vault data, not a Host record,
/// credential copy, sync/plugin/audit payload, and never records an audit event.
/// </summary>
public sealed class InactivityLockPolicy
{
    private readonly TimeProvider clock;
    /// <summary>
    /// Null means disarmed; ShouldLock then returns false whatever the idle reading.
    /// </summary>
    private long? armedAt;

    public InactivityLockPolicy(TimeProvider? timeProvider = null) =>
        clock = timeProvider ?? TimeProvider.System;

    /// <summary>Only 0 (off) and 5, 15, 30, or 60 minutes are accepted.</summary>
    public static int NormalizeMinutes(int value) => value switch
    {
        0 or 5 or 15 or 30 or 60 => value,
        _ => 0
    };

    /// <summary>Matching pure-C# timestamp when the unlocked timer would be armed.</summary>
    public void Arm() => armedAt = clock.GetTimestamp();

    /// <summary>Cancel a pending or satisfied lock (lock done, or setting off).</summary>
    public void Disarm() => armedAt = null;

    /// <summary>
    /// Lock only when an armed timer has reached the minute count AND the session idle
    /// (from keyboard/mouse) is at least as long. Pure given C# clock and session idle;
    /// missing session idle fails closed (true).
    /// </summary>
    public bool ShouldLock(int minutes, TimeSpan? sessionIdle)
    {
        // An unsupported value such as 10 becomes 0, which turns locking off.
        minutes = NormalizeMinutes(minutes);
        if (minutes == 0 || armedAt is not { } start)
            return false;
        // Fail closed: lock when there is no real idle reading.
        if (sessionIdle is null)
            return true;
        var threshold = TimeSpan.FromMinutes(minutes);
        // Both must reach the threshold: the armed timer and the reported input idle time.
        return clock.GetElapsedTime(start) >= threshold &&
               sessionIdle.Value >= threshold;
    }

    /// <summary>0 to 49.7 day wrap-safe input age from Environment.TickCount* class ticks.</summary>
    public static TimeSpan WindowsIdleDuration(uint currentTick, uint lastInputTick) =>
        TimeSpan.FromMilliseconds(unchecked(currentTick - lastInputTick));
}
