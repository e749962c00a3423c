/*
 * Sizes a terminal cell from font measurements, rounding its height up to whole device pixels.
 */
namespace Dravonor.Core;

public readonly record struct TerminalCellMetrics(
    double Width,
    double Height,
    double TextTop,
    double TextHeight)
{
    public static TerminalCellMetrics Measure(
        double advance,
        double regularHeight,
        double boldHeight,
        double fontSize,
        double density)
    {
        if (!double.IsFinite(advance) || advance <= 0d ||
            !double.IsFinite(regularHeight) || regularHeight <= 0d ||
            !double.IsFinite(boldHeight) || boldHeight <= 0d ||
            !double.IsFinite(fontSize) || fontSize <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(advance));
        }

        density = TerminalLineDrawing.NormalizeDensity(density);
        // Tallest of the three measures, plus one unit of padding above and one below.
        var factual = Math.Max(fontSize, Math.Max(regularHeight, boldHeight)) + 2d;
        // For example, 15.3 at density 2 gives ceil(30.6) = 31, so the height is 15.5.
        var height = Math.Ceiling(factual * density) / density;

        // Text sits inside the padding, one unit from each edge.
        return new TerminalCellMetrics(advance, height, 1d, height - 2d);
    }
}
