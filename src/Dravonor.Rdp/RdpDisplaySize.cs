/*
 * Converts a viewport and its DPI into a desktop size request, returning null when the viewport is
 * under 200 pixels on a side or the DPI is not positive.
 */
namespace Dravonor.Rdp;

/// <param name="Width">Initial desktop width in physical device pixels.</param>
/// <param name="Height">Initial desktop height in physical device pixels.</param>
/// <param name="DesktopScaleFactor">Percent desktop scale, 100..500.</param>
public sealed record RdpDisplaySize(
    uint Width,
    uint Height,
    uint DesktopScaleFactor)
{
    public const uint PhysicalWidth = 0;
    public const uint PhysicalHeight = 0;
    public const uint Orientation = 0;
    public const uint DeviceScaleFactor = 100;

    public static RdpDisplaySize? FromViewport(int width, int height, int dpi, int? remoteScalePercent = null)
    {
        if (remoteScalePercent is < 100 or > 500)
            throw new ArgumentOutOfRangeException(nameof(remoteScalePercent));
        if (width < 200 || height < 200 || dpi <= 0)
            return null;

        // Width is clamped to 200..8192 and then has its lowest bit cleared, so it is always even
        // (1367 becomes 1366); height is only clamped.
        var clampedWidth = (uint)(Math.Clamp(width, 200, 8192) & ~1);
        var clampedHeight = (uint)Math.Clamp(height, 200, 8192);
        // An explicit remote scale wins; otherwise the percent is DPI relative to 96, so 144 gives
        // 150, 120 gives 125, and 72 gives 75, which is raised to 100.
        var scalePercent = remoteScalePercent ??
            (int)Math.Clamp(
                Math.Round(dpi * 100d / 96d, MidpointRounding.AwayFromZero),
                100,
                500);
        return new(clampedWidth, clampedHeight, (uint)scalePercent);
    }
}
