namespace Dravonor.Core;

/// <summary>
/// Scrollback line preset values.
/// </summary>
public static class TerminalScrollback
{
    public const int DefaultLines = 300;
    public const int MaximumLines = 5000;

    /// <summary>
    /// Coerces a stored preference to a choice; a value outside the set settles at the default.
    /// </summary>
    public static int NormalizePreference(int value) => Choices.Contains(value) ? value : DefaultLines;

    /// <summary>
    /// Zero is an accepted choice, so scrollback can be turned off.
    /// </summary>
    public static IReadOnlyList<int> Choices { get; } = Array.AsReadOnly(new[] { 0, DefaultLines, 1000, 3000, MaximumLines });
}
