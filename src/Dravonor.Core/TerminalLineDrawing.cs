/*
 * Recognises single box-drawing characters as sets of arms with a light or heavy weight, and
 * computes device-aligned rectangles for drawing those arms inside a cell. TryGet classifies the
 * character. Layout then takes that weight and the display density and sizes a centred stroke
 * snapped to the device pixel grid. Each arm rectangle runs from that stroke to one cell edge.
 */
namespace Dravonor.Core;

/// <summary>
/// Device-aligned geometry for box-drawing arms. Each arm extends to the cell boundary,
/// so arms of adjoining cells meet without seams.
/// </summary>
public readonly record struct TerminalLineRect(
    double X, double Y, double Width, double Height);

/// <summary>
/// Holds a rectangle for all four directions, whichever arms a character actually has.
/// </summary>
public readonly record struct TerminalLineLayout(
    TerminalLineRect Left,
    TerminalLineRect Right,
    TerminalLineRect Up,
    TerminalLineRect Down);

public static class TerminalLineDrawing
{
    public static bool TryGet(string text, out TerminalLineArms arms, out bool heavy)
    {
        arms = TerminalLineArms.None;
        heavy = false;
        // Only single-character strings can match; empty or longer text returns false with no
        // arms.
        if (text.Length != 1) return false;

        arms = text[0] switch
        {
            '─' or '━' => TerminalLineArms.Left | TerminalLineArms.Right,
            '│' or '┃' => TerminalLineArms.Up | TerminalLineArms.Down,
            '┌' or '┏' => TerminalLineArms.Right | TerminalLineArms.Down,
            '┐' or '┓' => TerminalLineArms.Left | TerminalLineArms.Down,
            '└' or '┗' => TerminalLineArms.Right | TerminalLineArms.Up,
            '┘' or '┛' => TerminalLineArms.Left | TerminalLineArms.Up,
            '├' or '┣' => TerminalLineArms.Right | TerminalLineArms.Up | TerminalLineArms.Down,
            '┤' or '┫' => TerminalLineArms.Left | TerminalLineArms.Up | TerminalLineArms.Down,
            '┬' or '┳' => TerminalLineArms.Left | TerminalLineArms.Right | TerminalLineArms.Down,
            '┴' or '┻' => TerminalLineArms.Left | TerminalLineArms.Right | TerminalLineArms.Up,
            '┼' or '╋' => TerminalLineArms.Left | TerminalLineArms.Right | TerminalLineArms.Up | TerminalLineArms.Down,
            _ => TerminalLineArms.None
        };
        // Weight is decided apart from shape: light and heavy glyphs map to the same arm set, and
        // only the heavy ones appear in this list.
        heavy = "━┃┏┓┗┛┣┫┳┻╋".Contains(text[0]);
        return arms != TerminalLineArms.None;
    }

    public static TerminalLineLayout Layout(double x, double y, double width, double height, double density, bool heavy)
    {
        // Rejects non-finite positions and sizes, and widths or heights that are zero or negative,
        // before any rounding takes place.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        density = NormalizeDensity(density);
        // Stroke is one or two device pixels expressed in logical units, capped at the cell's
        // smaller side so it always fits.
        var stroke = Math.Min(Math.Min(width, height), StrokeWidth(density, heavy));
        // Centres the stroke, rounds its origin to a whole device pixel, then clamps it inside the
        // cell. With x=0, width=9, density 2 and a light stroke of 0.5, (4.5-0.25)*2 = 8.5 rounds
        // half-to-even to 8, and 8/2 gives 4.
        var cx = Math.Clamp(Math.Round((x + width / 2 - stroke / 2) * density) / density, x, x + width - stroke);
        var cy = Math.Clamp(Math.Round((y + height / 2 - stroke / 2) * density) / density, y, y + height - stroke);

        // Each arm spans from a cell edge across the centre stroke, so opposite arms overlap on
        // the stroke and every arm reaches its cell boundary.
        return new(
            new(x, cy, cx + stroke - x, stroke),
            new(cx, cy, x + width - cx, stroke),
            new(cx, y, stroke, cy + stroke - y),
            new(cx, cy, stroke, y + height - cy));
    }

    public static double StrokeWidth(double density, bool heavy)
        => (heavy ? 2 : 1) / NormalizeDensity(density);

    /// <summary>
    /// Non-finite densities, and densities outside 0.5 to 8, fall back to 1.
    /// </summary>
    public static double NormalizeDensity(double density)
        => double.IsFinite(density) && density >= .5 && density <= 8 ? density : 1;
}
