namespace Dravonor.Core;

/// <summary>
/// Captured state of a terminal screen.
/// </summary>
public sealed record TerminalScreenSnapshot(
    int Columns,
    int Rows,
    int CursorColumn,
    int CursorRow,
    bool CursorVisible,
    bool IsAlternateScreen,
    IReadOnlyList<IReadOnlyList<TerminalCell>> Lines)
{
    public TerminalCursorShape CursorShape { get; init; }
    /// <summary>
    /// Blinking is on unless a snapshot sets it otherwise.
    /// </summary>
    public bool CursorBlink { get; init; } = true;

    /// <summary>
    /// Epoch under which these cells' <see cref="TerminalCell.HyperlinkId"/> values were issued.
    /// </summary>
    public long HyperlinkEpoch { get; init; }

    /// <summary>
    /// Table resolving each cell's <see cref="TerminalCell.HyperlinkId"/>.
    /// </summary>
    public IReadOnlyDictionary<long, TerminalHyperlink> Hyperlinks { get; init; } = TerminalHyperlink.EmptyMap;
}
