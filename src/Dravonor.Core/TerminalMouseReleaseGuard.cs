namespace Dravonor.Core;

/// <summary>
/// Tracks the last sent button press for its route and geometry version. A release is
/// admitted only for the held button; while the layout is stale it reuses the held cell.
/// </summary>
public sealed class TerminalMouseReleaseGuard
{
    private TerminalInput.Mouse? held;
    private long heldRoute;
    private long heldGeometry;

    /// <summary>
    /// Returns the event to send or null. Any input from a different route or geometry version
    /// first drops the held press.
    /// </summary>
    public TerminalInput.Mouse? Admit(
        TerminalInput.Mouse input, long routeVersion, long logicalGeometryVersion, bool layoutCurrent)
    {
        Validate(input, routeVersion, logicalGeometryVersion);
        RetireDifferentScope(routeVersion, logicalGeometryVersion);
        if (input.Action != TerminalMouseAction.Release)
        {
            // Presses, moves and wheel events are dropped while the layout is stale.
            return layoutCurrent ? input : null;
        }

        // A release with no held press or with a different button is dropped.
        if (held?.Button != input.Button) return null;
        if (!layoutCurrent)
        {
            // Preserve protocol ownership around a discontinuity while refusing to apply a
            // coordinate from pointer movement that occurred while local layout was invalid.
            return input with { Column = held.Column, Row = held.Row };
        }
        return input;
    }

    public void MarkSent(TerminalInput.Mouse input, long routeVersion, long logicalGeometryVersion)
    {
        Validate(input, routeVersion, logicalGeometryVersion);
        RetireDifferentScope(routeVersion, logicalGeometryVersion);
        switch (input.Action)
        {
            case TerminalMouseAction.Press:
                held = input;
                heldRoute = routeVersion;
                heldGeometry = logicalGeometryVersion;
                break;
            case TerminalMouseAction.Move when held is not null && input.Button == held.Button:
                // The coalescer may collapse two crossings; keep release cell equal to
                // the last position successfully delivered to the application.
                held = held with { Column = input.Column, Row = input.Row };
                break;
            case TerminalMouseAction.Release when held is not null && input.Button == held.Button:
                // Only a matching release clears the hold, so a later release of the same button
                // is refused.
                Reset();
                break;
        }
    }

    public void Reset() => held = null;

    private void RetireDifferentScope(long routeVersion, long logicalGeometryVersion)
    {
        if (held is not null && (heldRoute != routeVersion || heldGeometry != logicalGeometryVersion))
        {
            Reset();
        }
    }

    private static void Validate(TerminalInput.Mouse input, long routeVersion, long logicalGeometryVersion)
    {
        TerminalMouse.ValidateAndReserve(input);
        if (routeVersion < 0) throw new ArgumentOutOfRangeException(nameof(routeVersion));
        if (logicalGeometryVersion < 0) throw new ArgumentOutOfRangeException(nameof(logicalGeometryVersion));
    }
}
