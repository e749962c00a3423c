/*
 * Rewraps retained scrollback rows to a column width without copying cells: each source row is
 * split into fragments (start, count), and TerminalHistoryRow views a fragment in place. The cache
 * computes fragments once per source row, keyed by reference, drops entries for rows no longer
 * present, and hands back the previous projection when the same list object arrives again at the
 * same width. The projection maps a visual row to its source row and fragment through cumulative
 * ends. Anchors record an exact source cell, so a position can be found again after rewrapping or
 * new lines.
 */
using System.Collections;

namespace Dravonor.Core;

/// <summary>Identifies an exact retained source row and a cell within it.</summary>
public sealed record TerminalHistoryAnchor(IReadOnlyList<TerminalCell> SourceRow, int SourceColumn);

public sealed class TerminalHistoryRow : IReadOnlyList<TerminalCell>
{
    internal TerminalHistoryRow(IReadOnlyList<TerminalCell> source, int start, int count)
    { SourceRow = source; SourceColumn = start; ContentCellCount = count; }
    public IReadOnlyList<TerminalCell> SourceRow { get; }
    public int SourceColumn { get; }
    public int ContentCellCount { get; }
    public bool IsSyntheticContinuation => SourceColumn > 0;
    public int Count => ContentCellCount;
    /// <summary>
    /// The index is checked against the fragment count, so cells of neighbouring fragments in the
    /// same source row are unreachable.
    /// </summary>
    public TerminalCell this[int index] => index >= 0 && index < Count ? SourceRow[SourceColumn + index] : throw new ArgumentOutOfRangeException(nameof(index));
    public IEnumerator<TerminalCell> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class TerminalHistoryProjection : IReadOnlyList<TerminalHistoryRow>
{
    private readonly IReadOnlyList<TerminalCell>[] sources;
    private readonly Fragment[][] fragments;
    /// <summary>
    /// ends[i] is the number of visual rows up to and including source i; fragment counts 2, 1, 3
    /// give ends 2, 3, 6 and Count 6.
    /// </summary>
    private readonly int[] ends;
    internal TerminalHistoryProjection(IReadOnlyList<TerminalCell>[] sources,
                                       Fragment[][] fragments)
    { this.sources = sources; this.fragments = fragments; ends = new int[sources.Length]; for (int i = 0; i < ends.Length; i++) ends[i] = checked((i == 0 ? 0 : ends[i - 1]) + fragments[i].Length); }
    public int Count => ends.Length == 0 ? 0 : ends[^1];
    public TerminalHistoryRow this[int index]
        => index >= 0 && index < Count ? CreateRow(index) : throw new ArgumentOutOfRangeException(nameof(index));
    /// <summary>Captures an exact retained cell before more scrollback arrives.</summary>
    public TerminalHistoryAnchor? CaptureAnchor(int visualRow, int column = 0)
    {
        if (visualRow < 0 || visualRow >= Count || column < 0) return null;
        // The column is clamped to the row's last cell; an empty fragment yields 0.
        var row = this[visualRow]; int source = Math.Min(column, Math.Max(0, row.Count - 1));
        // A zero-width cell is the trailing half of a wide character, so the anchor steps back to
        // its lead cell.
        if (source > 0 && row[source].Width == 0) source--;
        return new(row.SourceRow, row.SourceColumn + source);
    }
    /// <summary>Maps an exact source row and cell back to the current projection.</summary>
    public TerminalCellPosition? ResolveAnchor(TerminalHistoryAnchor anchor)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        for (int s = 0; s < sources.Length; s++)
        {
            // Matching is by reference, so an anchor resolves only while that exact row object is
            // still retained; otherwise null.
            if (!ReferenceEquals(sources[s], anchor.SourceRow)) continue;
            int source = Math.Clamp(anchor.SourceColumn, 0, Math.Max(0, sources[s].Count - 1));
            if (source > 0 && sources[s][source].Width == 0) source--;
            var parts = fragments[s];
            // Scans fragments from last to first for the one starting at or before the cell, then
            // clamps the column inside it.
            for (int p = parts.Length - 1; p >= 0; p--)
                if (source >= parts[p].Start)
                    return new((s == 0 ? 0 : ends[s - 1]) + p, Math.Min(source - parts[p].Start, Math.Max(0, parts[p].Count - 1)));
        }
        return null;
    }
    public IEnumerator<TerminalHistoryRow> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    private TerminalHistoryRow CreateRow(int visualIndex)
    {
        // Searches for visualIndex + 1: with ends 2, 3, 6, index 2 finds 3 at block 1; index 3
        // misses 4, so the complement gives block 2 and offset 3 - 3 = 0.
        int block = Array.BinarySearch(ends, visualIndex + 1);
        if (block < 0) block = ~block;
        var fragment = fragments[block][visualIndex - (block == 0 ? 0 : ends[block - 1])];
        // Keep the physical buffer row as the backing storage instead of copying it.
        // The fragment maps back to the exact retained cells.
        return new(sources[block], fragment.Start, fragment.Count);
    }
    internal readonly record struct Fragment(int Start, int Count);
}

internal sealed class TerminalHistoryProjectionCache
{
    // Wrapping is comparatively expensive, so fragments are cached per source row
    // and the last projection is reused while the source list is unchanged.
    private int width;
    private IReadOnlyList<IReadOnlyList<TerminalCell>>? lastSource;
    private TerminalHistoryProjection? lastProjection;
    internal int CachedSourceCount => cache.Count;
    internal void Clear() { cache.Clear(); lastSource = null; lastProjection = null; }
    internal void Remove(IReadOnlyList<TerminalCell> source) { cache.Remove(source); lastSource = null; lastProjection = null; }
    internal TerminalHistoryProjection Get(
        IReadOnlyList<IReadOnlyList<TerminalCell>> source, int columns)
    {
        if (columns is < 10 or > 300 || source.Count > TerminalScrollback.MaximumLines) throw new ArgumentOutOfRangeException(nameof(columns));
        if (width != columns) { Clear(); width = columns; }
        // Reuse requires the identical list object; Clear and Remove reset it.
        if (ReferenceEquals(lastSource, source)) return lastProjection!;
        // Snapshot so later changes to the caller's list do not alter this projection.
        var copy = source.ToArray(); var result = new TerminalHistoryProjection.Fragment[copy.Length][];
        var retained = new HashSet<IReadOnlyList<TerminalCell>>(copy, ReferenceEqualityComparer.Instance);
        // Keys are collected with ToArray before removal, so the dictionary is not changed while
        // enumerated.
        foreach (var stale in cache.Keys.Where(key => !retained.Contains(key)).ToArray()) cache.Remove(stale);
        for (int r = 0; r < copy.Length; r++)
        {
            var row = copy[r];
            if (!cache.TryGetValue(row, out var fragments))
            {
                int end = row.Count;
                while (end > 0 && IsPadding(row[end - 1])) end--;
                var parts = new List<TerminalHistoryProjection.Fragment>();
                // If the cell after the cut is zero-width, the fragment ends one cell early so the
                // wide pair moves to the next row. With 10 columns, end 25 and row[10] zero-width:
                // (0,9), (9,10), (19,6).
                for (int start = 0; start < end;) { int count = Math.Min(columns, end - start); if (start + count < end && row[start + count].Width == 0) count--; parts.Add(new(start, count)); start += count; }
                // An empty or all-padding row still gets one empty fragment, so it keeps one
                // visual row.
                if (parts.Count == 0) parts.Add(default); fragments = parts.ToArray();
                cache.Add(row, fragments);
            }
            result[r] = fragments;
        }
        lastSource = source;
        return lastProjection = new TerminalHistoryProjection(copy, result);
    }
    private static bool IsPadding(TerminalCell cell) => cell.Width == 1 && cell.Text == " " && cell.HyperlinkId == 0 && cell.Style == DefaultStyle;
    private static readonly TerminalStyle DefaultStyle = new(null, null, false, false, false);
    private readonly Dictionary<IReadOnlyList<TerminalCell>, TerminalHistoryProjection.Fragment[]> cache = new(ReferenceEqualityComparer.Instance);
}
