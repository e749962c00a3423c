namespace Dravonor.Core;

/// <summary>
/// Terminal text size bounds, the 10 to 28 pt range the terminal settings offer.
/// </summary>
public static class TerminalDimensions
{
    /// <summary>
    /// Clamps a stored size into the offered range, so 8 becomes 10 and 40 becomes 28.
    /// </summary>
    public static int NormalizeFontSize(int size) => Math.Clamp(size, 10, 28);
}
