/*
 * Captures the most recent part of each session's text as a snapshot, then searches up to 32
 * snapshots with TerminalOutputSearch.Find. Capture keeps at most 62,500 characters and flags when
 * older text was dropped. Find validates the snapshot set as a whole, collects hits in snapshot
 * order, and shortens long matching lines to a 240-character window around the match. Collection
 * stops at 100 hits, and MoreMatches then reports that further matches exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravonor.Core;

public sealed record SessionOutputSnapshot(Guid Id, string Name, string Text, bool OlderOutputOmitted);
public sealed record SessionOutputHit(Guid Id, string Name, int Line, string Preview);
public sealed record SessionOutputResults(IReadOnlyList<SessionOutputHit> Hits, bool MoreMatches);

public static class SessionOutputSearch
{
    public const int MaximumSessions = 32;
    public const int MaximumCharactersPerSession = 62_500;
    public const int MaximumHits = 100;
    public const int MaximumPreviewCharacters = 240;

    public static SessionOutputSnapshot Capture(Guid id, string name, string text)
    {
        if (id == Guid.Empty) throw new ArgumentException("Session ID is required.");
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(text);
        // Keeps only the tail; for 70,000 characters, start is 7,500.
        var start = Math.Max(0, text.Length - MaximumCharactersPerSession);
        // If the cut falls inside a surrogate pair, the orphaned low surrogate is dropped too,
        // which leaves one character fewer than the limit.
        if (start > 0 && char.IsLowSurrogate(text[start]) && char.IsHighSurrogate(text[start - 1]))
            start++;
        return new(id, name, text[start..], start > 0);
    }

    public static SessionOutputResults Find(IReadOnlyList<SessionOutputSnapshot> snapshots,
        string query, bool matchCase = false)
    {
        ArgumentNullException.ThrowIfNull(snapshots);
        ArgumentNullException.ThrowIfNull(query);
        // Rejects too many snapshots, null entries, empty ids, text over the capture limit, and
        // duplicate ids.
        if (snapshots.Count > MaximumSessions || snapshots.Any(s => s is null || s.Id == Guid.Empty ||
            s.Text is null || s.Text.Length > MaximumCharactersPerSession) ||
            snapshots.Select(s => s.Id).Distinct().Count() != snapshots.Count)
            throw new ArgumentException("Invalid or oversized session snapshot set.");
        if (query.Length > TerminalOutputSearch.MaximumQueryCharacters)
            throw new ArgumentException("Search text is limited to 512 characters.");

        var hits = new List<SessionOutputHit>();
        foreach (var snapshot in snapshots)
        {
            var result = TerminalOutputSearch.Find(snapshot.Text, query, matchCase);
            foreach (var match in result.Matches)
            {
                // The check runs before each add, so MoreMatches is true only when a 101st match
                // exists; exactly 100 matches returns false.
                if (hits.Count == MaximumHits) return new(hits.AsReadOnly(), true);
                var preview = match.LineText;
                if (preview.Length > MaximumPreviewCharacters)
                {
                    // Finds the offset just after the previous newline in snapshot.Text, so
                    // match.Start minus lineStart is the match's column within the line.
                    int lineStart = match.Start == 0
                        ? 0
                        : snapshot.Text.LastIndexOf('\n', match.Start - 1) + 1;
                    // The window opens 60 characters before the match and is clamped so it never
                    // runs past the line end: for a 500-character line with the match at column
                    // 300, it covers 240 to 479 with an ellipsis on each side, and at column 20 it
                    // starts at 0 with only a trailing ellipsis.
                    int displayStart = Math.Clamp(match.Start - lineStart - 60,
                        0, preview.Length - MaximumPreviewCharacters);
                    preview = (displayStart > 0 ? "…" : "") +
                        preview.Substring(displayStart, MaximumPreviewCharacters) +
                        (displayStart + MaximumPreviewCharacters < match.LineText.Length ? "…" : "");
                }
                hits.Add(new(snapshot.Id, snapshot.Name, match.LineNumber, preview));
            }
        }
        return new(hits.AsReadOnly(), false);
    }
}
