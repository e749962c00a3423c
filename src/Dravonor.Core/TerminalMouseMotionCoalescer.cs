/*
 * Holds back repeated mouse motion so that only the newest unsent position waits. Offer stores a
 * move unless it matches LastSent. TakePending hands that move out and records it as sent.
 * MarkSent records a move or press sent by another path, and Reset clears both.
 */
namespace Dravonor.Core;

/// <summary>Retains only the newest unsent motion, or an explicitly marked press anchor.</summary>
public sealed class TerminalMouseMotionCoalescer
{
    private TerminalInput.Mouse? pending;

    public TerminalInput.Mouse? LastSent { get; private set; }

    public bool Offer(TerminalInput.Mouse input)
    {
        Validate(input, allowPress: false);
        // A move equal to LastSent also discards any earlier pending move, so returning to the
        // sent cell cancels unsent motion.
        pending = SamePosition(input, LastSent) ? null : input;
        return pending is not null;
    }

    public TerminalInput.Mouse? TakePending()
    {
        var value = pending;
        pending = null;
        // Taking a move counts as sending it; taking when nothing is pending leaves LastSent
        // unchanged.
        if (value is not null) LastSent = value;
        return value;
    }

    public void MarkSent(TerminalInput.Mouse input)
    {
        Validate(input, allowPress: true);
        LastSent = input;
        pending = null;
    }

    public void Reset()
    {
        pending = null;
        LastSent = null;
    }

    /// <summary>
    /// Action is not compared, so a press recorded by MarkSent suppresses a later move with the
    /// same cell, button and modifiers.
    /// </summary>
    private static bool SamePosition(TerminalInput.Mouse input, TerminalInput.Mouse? previous)
        => previous is not null && input.Column == previous.Column && input.Row == previous.Row &&
           input.Button == previous.Button && input.Shift == previous.Shift &&
           input.Alt == previous.Alt && input.Control == previous.Control;

    /// <summary>
    /// Offer accepts only moves; MarkSent also accepts presses.
    /// </summary>
    private static void Validate(TerminalInput.Mouse input, bool allowPress)
    {
        TerminalMouse.ValidateAndReserve(input);
        if (input.Action != TerminalMouseAction.Move &&
            (!allowPress || input.Action != TerminalMouseAction.Press))
        {
            throw new ArgumentException(
                "Only mouse movement or an explicitly marked press can establish a motion position.",
                nameof(input));
        }
    }
}
