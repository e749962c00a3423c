/*
 * Finds every occurrence of a query in a text snapshot and reports each match's offset, line
 * number and line text, with limits on input and output size. Find scans forward with IndexOf and
 * moves a line cursor along with the match position. It wraps the list in a read-only result that
 * flags when the match cap stopped the scan.
 */
namespace Dravonor.Core;

public sealed record TerminalOutputMatch(int Start, int Length, int LineNumber, string LineText);

public sealed class TerminalOutputSearchResult
{
    internal TerminalOutputSearchResult(List<TerminalOutputMatch> matches, bool truncated)
    {
        // Exposes the given list through a read-only wrapper rather than a copy.
        Matches = matches.AsReadOnly();
        Truncated = truncated;
    }

    public IReadOnlyList<TerminalOutputMatch> Matches { get; }

    public bool Truncated { get; }
}

public static class TerminalOutputSearch
{
    // Large enough for substantial local logs while bounding both scan cost and materialized results.
    public const int MaximumSnapshotCharacters = 2_000_000;
    public const int MaximumQueryCharacters = 512;
    public const int MaximumMatches = 1_000;

    public static TerminalOutputSearchResult Find(string snapshot, string query, bool matchCase = false)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(query);
        if (snapshot.Length > MaximumSnapshotCharacters)
        {
            throw new ArgumentException("The terminal snapshot exceeds the search limit.", nameof(snapshot));
        }
        if (query.Length > MaximumQueryCharacters)
        {
            throw new ArgumentException("Search text is limited to 512 characters.", nameof(query));
        }

        var matches = new List<TerminalOutputMatch>();
        // An empty query returns no matches rather than matching at every position.
        if (query.Length == 0) return new(matches, false);

        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var position = 0;
        // Lines count from 1 and split only on '\n'.
        var lineNumber = 1;
        var lineStart = 0;
        var lineBreak = snapshot.IndexOf('\n');
        string? lineText = null;
        // Matches never overlap, because each search resumes at the end of the previous hit: "aa"
        // in "aaaa" yields offsets 0 and 2.
        while (position <= snapshot.Length - query.Length)
        {
            var start = snapshot.IndexOf(query, position, comparison);
            if (start < 0) break;
            // The cap is checked only when one more match has been found, so exactly 1,000 matches
            // still reports Truncated as false.
            if (matches.Count == MaximumMatches) return new(matches, true);

            // Line tracking only moves forward; matches on the same line share one extracted text.
            while (lineBreak >= 0 && lineBreak < start)
            {
                lineStart = lineBreak + 1;
                lineNumber++;
                lineBreak = snapshot.IndexOf('\n', lineStart);
                lineText = null;
            }
            if (lineText is null)
            {
                var lineEnd = lineBreak < 0 ? snapshot.Length : lineBreak;
                // A carriage return before the newline is left out of the line text, while offsets
                // still refer to the raw snapshot.
                if (lineEnd > lineStart && snapshot[lineEnd - 1] == '\r') lineEnd--;
                lineText = snapshot[lineStart..lineEnd];
            }
            matches.Add(new(start, query.Length, lineNumber, lineText));
            position = start + query.Length;
        }

        return new(matches, false);
    }
}
