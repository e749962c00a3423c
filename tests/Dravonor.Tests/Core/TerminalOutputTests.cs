/*
 * Exercises the terminal text layer in isolation: literal search over raw output and over captured
 * session snapshots, a wait that completes when a literal appears in streamed chunks, paste
 * previews, selection over history plus screen rows, cell hit-testing and Unicode widths, and the
 * reply path from buffer to sender. Each test feeds plain strings into the core types and checks
 * the exact positions, counts, previews or replies they give back. Selection tests build their
 * frame the same way the terminal canvas does, through the shared Frame helper.
 */
using System.Text;
using Dravonor.Core;

namespace Dravonor.Tests.Core;

public class TerminalOutputTests
{
    [Fact]
    public void OutputSearchFindsNonOverlappingMatchesWithTheirLines()
    {
        var result = TerminalOutputSearch.Find("ERROR one\r\nok\nerror error\n", "error");
        Assert.Equal([(0, 1, "ERROR one"), (14, 3, "error error"), (20, 3, "error error")], result.Matches.Select(m => (m.Start, m.LineNumber, m.LineText)));
        Assert.Single(TerminalOutputSearch.Find("ERROR error", "error", matchCase: true).Matches);
        // Matches do not overlap: in "aaaa" the needle "aa" is found at 0 and 2 only, not at 1.
        Assert.Equal(2, TerminalOutputSearch.Find("aaaa", "aa").Matches.Count);
        Assert.Empty(TerminalOutputSearch.Find("abc", "").Matches);
        // Matches stop at 1000, and Truncated is set only when more exist: 1001 matches set it,
        // exactly 1000 do not.
        var capped = TerminalOutputSearch.Find(new string('x', 1001), "x");
        Assert.Equal((1000, true), (capped.Matches.Count, capped.Truncated));
        Assert.False(TerminalOutputSearch.Find(new string('x', 1000), "x").Truncated);
        // A 513-character needle is refused, so 512 is the longest accepted.
        Assert.Throws<ArgumentException>(() => TerminalOutputSearch.Find("x", new string('x', 513)));
    }

    [Fact]
    public void SessionSearchKeepsNewestOutputAndPreviewsLongLinesAroundTheMatch()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        // 7,500 + 1 + 62,499 = 70,000 characters go in and only the newest 62,500 are kept. That
        // drops exactly the 'o' run, leaves the newline first, and sets OlderOutputOmitted.
        var snapshot = SessionOutputSearch.Capture(a, "web", new string('o', 7_500) + "\n" + new string('n', 62_499));
        Assert.True(snapshot.OlderOutputOmitted);
        Assert.Equal(62_500, snapshot.Text.Length);
        // "x" plus a two-unit emoji plus 62,499 'z' is 62,502 units. Cutting at 62,500 would start
        // on the emoji's low surrogate, so that half is dropped as well, leaving 62,499.
        var split = SessionOutputSearch.Capture(a, "web", "x" + "😀" + new string('z', 62_499));
        Assert.Equal(62_499, split.Text.Length);

        // The 606-character line has its match at 300. The preview takes 240 characters starting
        // 60 before the match (240 to 479) and puts an ellipsis on each cut end.
        var line = new string('a', 300) + "NEEDLE" + new string('b', 300);
        var results = SessionOutputSearch.Find([SessionOutputSearch.Capture(a, "web", "needle\n" + line), SessionOutputSearch.Capture(b, "db", "none")], "needle");
        Assert.Equal([(a, 1, "needle"), (a, 2, "…" + line.Substring(240, 240) + "…")], results.Hits.Select(h => (h.Id, h.Line, h.Preview)));
        Assert.False(results.MoreMatches);
        // 101 single-character matches in one snapshot exceed the hit cap, which sets MoreMatches.
        Assert.True(SessionOutputSearch.Find([SessionOutputSearch.Capture(a, "web", new string('x', 101))], "x").MoreMatches);
        // Two snapshots with the same session id are refused.
        Assert.Throws<ArgumentException>(() => SessionOutputSearch.Find([snapshot, snapshot], "x"));
    }

    [Fact]
    public async Task OutputWaitCompletesOnALiteralSplitAcrossChunksAndCancelsOnDispose()
    {
        // The chunks join into "xxababab$ later". After "aba" the matcher must fall back to an
        // overlapping prefix rather than restart, or the match starting at index 4 across the
        // chunk boundary would be missed.
        using var wait = new TerminalOutputWait("abab$");
        wait.Append("xxaba");
        wait.Append("bab");
        Assert.False(wait.Completion.IsCompleted);
        wait.Append("$ later");
        await wait.Completion;

        // Once disposed, a wait never completes even if its literal arrives later; Completion ends
        // cancelled instead.
        var stopped = new TerminalOutputWait("done");
        stopped.Dispose();
        stopped.Append("done");
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => stopped.Completion);
        // The literal cannot contain a line break.
        Assert.Throws<ArgumentException>(() => new TerminalOutputWait("a\nb"));
    }

    [Fact]
    public void PastePreviewMarksLineBreaksTabsAndControlsAndRefusesEscapes()
    {
        // Eleven input characters: CRLF counts as one line break and the lone CR as a second. Each
        // break becomes a marker followed by a real newline, while tab and BEL become visible
        // markers.
        var preview = TerminalPastePreview.Create("ls\t-l\r\ncd\u0007\r");
        Assert.Equal(("ls⟦TAB⟧-l⟦CRLF⟧\ncd⟦U+0007⟧⟦CR⟧\n", 11, 2, true), (preview.Text, preview.Characters, preview.LineBreaks, preview.EndsWithLineBreak));
        Assert.False(TerminalPastePreview.Create("a\nb").EndsWithLineBreak);
        // Text holding an escape character, here a bracketed-paste end sequence, is refused rather
        // than previewed.
        Assert.Throws<ArgumentException>(() => TerminalPastePreview.Create("\x1b[201~"));
    }

    /// <summary>
    /// Builds a selection frame over history rows followed by screen rows, flagging a row as a
    /// synthetic continuation when its history row says so. Row indices in the tests count from the
    /// first history row.
    /// </summary>
    static TerminalSelectionFrame Frame(TerminalBuffer buffer)
    {
        // As the terminal canvas builds it: projected history rows, then the screen rows.
        var history = buffer.GetHistoryProjection();
        var screen = buffer.GetScreenSnapshot();
        IReadOnlyList<TerminalCell>[] rows = [.. history, .. screen.Lines];
        return new TerminalSelectionFrame(rows, screen.Columns, 0, rows.Select(r => r is TerminalHistoryRow { IsSyntheticContinuation: true }).ToArray());
    }

    [Fact]
    public void SelectionCopiesTheSameTextInEitherDirectionJoiningWrappedRowsWithoutBreaks()
    {
        var buffer = new TerminalBuffer(24, 3);
        // The first line is exactly 24 characters, so it fills a row. "next" has trailing spaces,
        // and the last CRLF pair leaves an empty row.
        buffer.Append("abcdefghijklmnopqrstuvwx\r\nnext   \r\n中x\r\n\r\n");
        // At 10 columns the 24-character line rewraps into rows of 10, 10 and 4. The two later
        // rows are flagged as continuations, while "next" and "中x" start their own lines.
        buffer.Resize(10, 3);
        var frame = Frame(buffer);
        Assert.Equal([false, true, true, false, false], frame.SyntheticContinuations.Take(5));

        var selection = frame.Selection;
        // Positions are (row, column). A press alone does not make a selection until it is
        // extended.
        selection.Begin(new(0, 2));
        Assert.False(selection.HasSelection);
        selection.Extend(new(5, 9));
        Assert.True(selection.HasSelection);
        var forward = selection.CopyText();
        // Continuation rows join without a newline, the trailing spaces of "next" are trimmed, and
        // the empty row ends the text with a newline.
        Assert.Equal("cdefghijklmnopqrstuvwx\nnext\n中x\n", forward);
        selection.Begin(new(5, 9));
        selection.Extend(new(0, 2));
        Assert.Equal(forward, selection.CopyText());
        // Row 2 column 7 lies inside. Row 0 column 1 is before the start and row 6 column 0 is
        // after the end.
        Assert.True(selection.Contains(2, 7) && !selection.Contains(0, 1) && !selection.Contains(6, 0));
        // A wide glyph is taken whole from either half.
        selection.Begin(new(3, 0));
        // Column 0 of row 4 is the left half of 中, and the whole glyph is copied. Its right half
        // (column 1) counts as selected, but 'x' at column 2 does not.
        selection.Extend(new(4, 0));
        Assert.Equal(("next\n中", true, false), (selection.CopyText(), selection.Contains(4, 1), selection.Contains(4, 2)));
        selection.Begin(new(4, 1));
        // Starting on the right half still takes the whole glyph.
        selection.Extend(new(4, 2));
        Assert.Equal("中x", selection.CopyText());
    }

    [Fact]
    public void HitTestFloorsAndClampsAndWidthsFollowUnicode()
    {
        // Arguments are x, y, cell width, cell height, rows and columns. floor(39.9 / 10) = 3 and
        // floor(20 / 8) = 2 give row 2, column 3.
        Assert.Equal(new TerminalCellPosition(2, 3), TerminalTextSelection.HitTest(39.9, 20.0, 10, 8, 24, 80));
        // Out-of-range points clamp: x 5000 to column 79 and y -3 to row 0. The next line clamps a
        // huge y to row 23 and a negative x to column 0.
        Assert.Equal(new TerminalCellPosition(0, 79), TerminalTextSelection.HitTest(5000, -3, 10, 8, 24, 80));
        Assert.Equal(new TerminalCellPosition(23, 0), TerminalTextSelection.HitTest(-0.5, 1e6, 10, 8, 24, 80));
        // A combining mark has width 0, while CJK and emoji take two cells.
        Assert.Equal([1, 2, 0, 2], "a中\u0301😀".EnumerateRunes().Select(TerminalCharacterWidth.GetWidth));

        var buffer = new TerminalBuffer(10, 2);
        buffer.Append("a中e\u0301😀");
        var cells = buffer.GetScreenSnapshot().Lines[0];
        // A wide glyph is followed by an empty zero-width cell. The combining acute merges into
        // the 'e' cell, and unwritten cells are spaces of width 1.
        Assert.Equal([("a", 1), ("中", 2), ("", 0), ("e\u0301", 1), ("😀", 2), ("", 0), (" ", 1)], cells.Take(7).Select(c => (c.Text, c.Width)));
    }

    [Fact]
    public async Task TerminalRepliesDrainToTheSenderAndOnlyWellFormedRepliesAreSent()
    {
        var buffer = new TerminalBuffer(80, 24);
        // After "ab" the cursor is at row 1, column 3, which both cursor position reports echo.
        // The size query answers with 24 rows and 80 columns, matching the buffer.
        buffer.Append("ab\x1b[6n\x1b[5n\x1b[18t\x1b[?6n");
        var replies = buffer.DrainReplies();
        Assert.Equal(["\x1b[1;3R", "\x1b[0n", "\x1b[8;24;80t", "\x1b[?1;3R"], replies);
        // Draining empties the queue, so replies are never sent twice.
        Assert.Empty(buffer.DrainReplies());

        var sent = new List<string>();
        var done = new TaskCompletionSource();
        await using (var sender = new TerminalReplySender((reply, _) => { sent.Add(reply); if (sent.Count == 4) done.SetResult(); return Task.CompletedTask; }))
        {
            Assert.All(replies, r => Assert.True(sender.TryEnqueue(r)));
            // These three are refused: a report with row 0, a size report with a different shape,
            // and an OSC title sequence. They count toward DroppedCount.
            Assert.False(sender.TryEnqueue("\x1b[0;3R"));
            Assert.False(sender.TryEnqueue("\x1b[8;1;80t"));
            Assert.False(sender.TryEnqueue("\x1b]0;title\x07"));
            // Sending runs in the background, so the test waits until all four replies have
            // arrived before checking counters and stopping.
            await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(3, sender.DroppedCount);
            sender.Stop();
            // After Stop, enqueueing always fails.
            Assert.False(sender.TryEnqueue("\x1b[0n"));
        }
        Assert.Equal(replies, sent);

        var failing = new TerminalReplySender((_, _) => throw new IOException("closed"));
        failing.TryEnqueue("\x1b[0n");
        // The send failure surfaces only through Failed, set from the background loop, so the test
        // polls for it.
        Assert.True(SpinWait.SpinUntil(() => failing.Failed, 30_000));
        await failing.DisposeAsync();
    }
}
