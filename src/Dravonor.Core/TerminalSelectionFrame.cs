/*
 * Checks a block of visible rows against fixed size limits, copies each row clipped to the column
 * count, and builds a TerminalTextSelection over the copies and their per-row continuation flags.
 */
namespace Dravonor.Core;

/// <summary>
/// A terminal's selection surface over validated visible rows.
/// </summary>
public sealed class TerminalSelectionFrame
{
    public int Columns { get; }
    public int FirstRow { get; }
    public IReadOnlyList<IReadOnlyList<TerminalCell>> Rows { get; }
    public TerminalTextSelection Selection { get; }
    public IReadOnlyList<bool> SyntheticContinuations { get; }

    public TerminalSelectionFrame(
        IReadOnlyList<IReadOnlyList<TerminalCell>> rows,
        int columns,
        int firstRow,
        IReadOnlyList<bool>? syntheticContinuations = null)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The limits are 1 to 200 rows, 1 to 300 columns, at most 300 cells per row, and at most
        // 32 text characters per cell; null rows, cells or texts also fail.
        if (firstRow < 0 || rows.Count is < 1 or > 200 || columns is < 1 or > 300 ||
            rows.Any(row => row is null || row.Count > 300 || row.Any(cell => cell is null || cell.Text is null || cell.Text.Length > 32)))
            throw new ArgumentException("Selection frame exceeds its visible-cell bounds.");
        if (syntheticContinuations is not null && syntheticContinuations.Count != rows.Count)
            throw new ArgumentException("Continuation metadata must match the visible rows.");
        // Without flags, every row defaults to false.
        var continuationFlags = syntheticContinuations?.ToArray() ?? new bool[rows.Count];
        SyntheticContinuations = Array.AsReadOnly(continuationFlags);
        Columns = columns;
        FirstRow = firstRow;
        // Rows longer than the column count are truncated, so 120 cells at 80 columns keep 80;
        // shorter rows stay short.
        Rows = Array.AsReadOnly(rows.Select(row => Array.AsReadOnly(row.Take(columns).ToArray())).ToArray());
        // The selection reads the clipped copies, so this must follow the assignments above.
        Selection = new TerminalTextSelection(Rows, columns, SyntheticContinuations);
    }
}
