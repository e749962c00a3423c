/*
 * Bounds the explorer panel width: Normalize resets out-of-range stored preferences to 280, and
 * Fit clamps a preference to the viewport.
 */
namespace Dravonor.Core;

public static class ExplorerLayout
{
    public const int DefaultWidth = 280;
    public const int MinimumWidth = 240;
    public const int MaximumWidth = 560;
    public const int CompactBreakpoint = 850;

    /// <summary>
    /// Restores the nominal width for out-of-range preferences.
    /// </summary>
    public static int Normalize(int preference) =>
        preference < MinimumWidth || preference > MaximumWidth ?
            DefaultWidth : preference;

    public static double Fit(double viewport, double preferred)
    {
        if (!double.IsFinite(viewport) || viewport < CompactBreakpoint)
            return MinimumWidth;
        if (!double.IsFinite(preferred))
            preferred = DefaultWidth;
        // The 850 floor keeps viewport - 490 at 360 or more, above the minimum, so the clamp range
        // is never inverted; for example, viewport 900 caps a preference of 500 at 410.
        return Math.Clamp(preferred, MinimumWidth, Math.Min(MaximumWidth, viewport - 490));
    }
}
