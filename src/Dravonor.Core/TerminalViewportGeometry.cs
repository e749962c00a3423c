namespace Dravonor.Core;

/// <summary>
/// Where the terminal's drawing surface sits: the surface never exceeds the viewport, and the
/// offsets are the scroll origin kept inside the content.
/// </summary>
public static class TerminalViewportGeometry
{
    /// <summary>
    /// Content is columns × cellWidth by rows × cellHeight. For example, 80 columns of 8.5 in a
    /// 400-wide viewport scrolled to 500 give a 400-wide surface at offset 280 (680 - 400).
    /// </summary>
    public static TerminalViewportLayout Calculate(
        int columns, int rows,
        double cellWidth, double cellHeight,
        double viewportWidth, double viewportHeight,
        double left, double top)
    {
        var contentWidth = Math.Max(0, columns) * Math.Max(0, cellWidth);
        var contentHeight = Math.Max(0, rows) * Math.Max(0, cellHeight);
        viewportWidth = Math.Max(0, viewportWidth);
        viewportHeight = Math.Max(0, viewportHeight);
        return new TerminalViewportLayout(
            Math.Min(contentWidth, viewportWidth),
            Math.Min(contentHeight, viewportHeight),
            Math.Clamp(left, 0, Math.Max(0, contentWidth - viewportWidth)),
            Math.Clamp(top, 0, Math.Max(0, contentHeight - viewportHeight)));
    }
}

/// <summary>The surface size and its origin inside the scrolled content.</summary>
public sealed record TerminalViewportLayout(
    double SurfaceWidth,
    double SurfaceHeight,
    double OffsetX,
    double OffsetY)
{
    // Layout rounding to whole physical pixels moves an arrange by less than half a unit.
    const double Tolerance = 0.5;

    /// <summary>
    /// Whether a surface arranged at (x, y) with size w × h is this layout's surface.
    /// </summary>
    public bool IsArranged(double x, double y, double w, double h)
        => Math.Abs(x - OffsetX) <= Tolerance && Math.Abs(y - OffsetY) <= Tolerance
           && Math.Abs(w - SurfaceWidth) <= Tolerance && Math.Abs(h - SurfaceHeight) <= Tolerance;
}
