using System.Text;

namespace Dravonor.Core;

/// <summary>
/// A selection over a frame of terminal rows, running in row-major order from the anchor to the
/// active end in either direction. Both ends are included; a single position selects nothing.
/// </summary>
public sealed class TerminalTextSelection
{
    private readonly IReadOnlyList<IReadOnlyList<TerminalCell>> rows;
    private readonly int columns;
    private readonly IReadOnlyList<bool> syntheticContinuations;
    private TerminalCellPosition anchor;
    private TerminalCellPosition active;

    public TerminalTextSelection(IReadOnlyList<IReadOnlyList<TerminalCell>> rows, int columns, IReadOnlyList<bool> syntheticContinuations)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(syntheticContinuations);
        this.rows = rows;
        this.columns = columns;
        this.syntheticContinuations = syntheticContinuations;
    }

    public bool HasSelection { get; private set; }

    public void Begin(TerminalCellPosition position)
    {
        anchor = active = position;
        HasSelection = false;
    }

    public void Extend(TerminalCellPosition position)
    {
        active = position;
        HasSelection = anchor != active;
    }

    public bool Contains(int row, int column)
    {
        if (!HasSelection) return false;
        var (start, end) = Bounds();
        return Compare(row, column, start) >= 0 && Compare(row, column, end) <= 0;
    }

    /// <summary>
    /// Returns the selected text: continuation halves of wide glyphs are skipped, trailing blanks are
    /// trimmed, and rows are joined with a line feed unless the next row continues a wrapped line.
    /// </summary>
    public string CopyText()
    {
        if (!HasSelection) return string.Empty;
        var (start, end) = Bounds();
        var text = new StringBuilder();
        for (var row = start.Row; row <= end.Row && row < rows.Count; row++)
        {
            var cells = rows[row];
            var line = new StringBuilder();
            var last = Math.Min(row == end.Row ? end.Column : columns - 1, cells.Count - 1);
            for (var column = row == start.Row ? start.Column : 0; column <= last; column++)
                if (cells[column].Width != 0) line.Append(cells[column].Text);
            // A wrapped row keeps its trailing blanks, since they continue on the next row.
            var continued = row < end.Row && row + 1 < syntheticContinuations.Count && syntheticContinuations[row + 1];
            text.Append(continued ? line.ToString() : line.ToString().TrimEnd(' '));
            if (row < end.Row && !continued) text.Append('\n');
        }
        return text.ToString();
    }

    /// <summary>Maps a point to the cell under it, clamped into the grid.</summary>
    public static TerminalCellPosition HitTest(double x, double y, double cellWidth, double cellHeight, int rows, int columns)
    {
        static int Cell(double offset, double size, int count) => (int)Math.Clamp(Math.Floor(offset / size), 0, count - 1);
        return new TerminalCellPosition(Cell(y, cellHeight, rows), Cell(x, cellWidth, columns));
    }

    private (TerminalCellPosition Start, TerminalCellPosition End) Bounds()
    {
        var (start, end) = Compare(anchor.Row, anchor.Column, active) <= 0 ? (anchor, active) : (active, anchor);
        // A wide glyph is selected whole: a start on its right half moves to the lead cell, and an
        // end on the lead cell takes the right half too.
        if (start.Column > 0 && CellAt(start.Row, start.Column)?.Width == 0) start = start with { Column = start.Column - 1 };
        if (CellAt(end.Row, end.Column)?.Width == 2) end = end with { Column = end.Column + 1 };
        return (start, end);
    }

    private TerminalCell? CellAt(int row, int column) =>
        row >= 0 && row < rows.Count && column >= 0 && column < rows[row].Count ? rows[row][column] : null;

    private static int Compare(int row, int column, TerminalCellPosition position) =>
        row != position.Row ? row.CompareTo(position.Row) : column.CompareTo(position.Column);
}
