/*
 * Maps shifted key chords to local scrollback and zoom actions, and computes the new scroll offset
 * for the scroll actions. Resolve filters on the modifier flags before it looks at the key.
 * ScrollTarget clamps the current offset and then applies the chosen action.
 */
namespace Dravonor.Core;

public static class TerminalLocalControls
{
    public static TerminalLocalAction Resolve(int key, bool control, bool shift, bool alt)
    {
        // Every local action needs shift and excludes alt. Shift alone handles only paging; shift
        // with control handles the jump and zoom chords.
        if (alt || !shift) return TerminalLocalAction.None;
        if (!control)
        {
            return key switch
            {
                33 => TerminalLocalAction.PageUp,
                34 => TerminalLocalAction.PageDown,
                _ => TerminalLocalAction.None
            };
        }

        return key switch
        {
            36 => TerminalLocalAction.Oldest,
            35 => TerminalLocalAction.Latest,
            107 or 187 => TerminalLocalAction.ZoomIn,
            109 or 189 => TerminalLocalAction.ZoomOut,
            48 or 96 => TerminalLocalAction.ResetZoom,
            _ => TerminalLocalAction.None
        };
    }

    public static double ScrollTarget(
        TerminalLocalAction action, double top, double viewport, double extent, double cellHeight)
    {
        // NaN, infinities and negative values all become 0, so bad inputs cannot yield a NaN
        // offset.
        static double Finite(double value) => double.IsFinite(value) ? Math.Max(0, value) : 0;
        var maximum = Math.Max(0, Finite(extent) - Finite(viewport));
        top = Math.Clamp(Finite(top), 0, maximum);
        // Page by the viewport less one row of overlap, but always by at least one row.
        var step = Math.Max(Finite(cellHeight), Finite(viewport) - Finite(cellHeight));
        // With viewport 600, cell 20, extent 2000 and top 100: maximum is 1400 and step is 580, so
        // PageUp gives 0 and PageDown gives 680.
        return action switch
        {
            TerminalLocalAction.Oldest => 0,
            TerminalLocalAction.Latest => maximum,
            TerminalLocalAction.PageUp => Math.Max(0, top - step),
            TerminalLocalAction.PageDown => Math.Min(maximum, top + step),
            _ => top
        };
    }
}
