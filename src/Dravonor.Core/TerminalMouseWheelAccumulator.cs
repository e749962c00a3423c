/*
 * Converts raw wheel deltas into whole steps of 120 units, carrying leftovers between calls.
 */
namespace Dravonor.Core;

public sealed class TerminalMouseWheelAccumulator
{
    public const int UnitsPerStep = 120;
    public const int MaximumStepsPerEvent = 8;
    private long remainder;

    public int Consume(int delta)
    {
        // Preserve direction and sub-step remainder until a complete notch exists.
        var total = remainder + delta;
        var steps = total / UnitsPerStep;
        remainder = total % UnitsPerStep;
        // Division truncates toward zero: -50 then -80 gives -130, one step of -1 and a remainder
        // of -10. Steps beyond 8 are dropped, not carried.
        return (int)Math.Clamp(steps, -MaximumStepsPerEvent, MaximumStepsPerEvent);
    }

    public void Reset() => remainder = 0;
}
