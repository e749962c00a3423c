/*
 * Emulates a character-cell terminal in memory. Append feeds each UTF-16 unit through a parser
 * state machine covering text, ESC, CSI, OSC, ignored strings and charset designation, and the
 * parser edits whichever of two screens is active, along with cursor, style, modes, tab stops and
 * a bounded scrollback queue. Readers take cached read-only snapshots of the screen, history and
 * hyperlinks; each cache is nulled when its source changes. A hyperlink epoch counter, bumped on
 * resize, screen switch, full erases and reset, lets callers tell whether a link they captured
 * earlier is still current. Status and size queries queue reply strings, which the caller collects
 * with DrainReplies.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace Dravonor.Core;

/// <summary>
/// Parser state lives in fields across Append calls, so an escape sequence or surrogate pair split
/// between two calls resumes where the previous call stopped; no locking is used.
/// </summary>
public sealed class TerminalBuffer
{
    private readonly Screen primary;
    private readonly Screen alternate;
    /// <summary>
    /// Each entry is a read-only copy of a primary-screen row scrolled off the top of a full-screen
    /// region; ScrollUp dequeues the oldest rows once the count passes historyLimit.
    /// </summary>
    private readonly Queue<IReadOnlyList<TerminalCell>> history = new();
    /// <summary>
    /// Projection cache over history rows for the current column count; cleared when Columns
    /// changes or history is cleared, and told about each row dequeued.
    /// </summary>
    private readonly TerminalHistoryProjectionCache historyProjection;
    /// <summary>
    /// Every cursor, style and line edit goes through this property, so flipping IsAlternateScreen
    /// redirects all later edits without copying any lines.
    /// </summary>
    private Screen Active => IsAlternateScreen ? alternate : primary;
    public const int MaximumPendingReplies = 16;
    public const int MaximumPendingReplyCharacters = 1024;
    private readonly Queue<string> replies = new();
    /// <summary>
    /// Running total of characters in the queued replies, checked against
    /// MaximumPendingReplyCharacters; reset by DrainReplies and Reset.
    /// </summary>
    private int replyCharacters;
    /// <summary>
    /// Cached copy handed out by GetHistorySnapshot; set to null wherever history changes so the
    /// next call rebuilds it.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<TerminalCell>>? historySnapshot;
    /// <summary>
    /// Parameter and intermediate characters of the CSI being parsed; Append stops adding at 128
    /// and sets sequenceOverflow, which makes the final byte be ignored.
    /// </summary>
    private readonly StringBuilder sequence = new();
    public const int MaximumOscCharacters = 4_096;
    public const int MaximumHyperlinks = 256;
    private readonly StringBuilder osc = new();
    /// <summary>
    /// Set when an OSC exceeds MaximumOscCharacters; FinishOsc then opens no hyperlink, although a
    /// hyperlink OSC still closes the current one.
    /// </summary>
    private bool oscOverflow;
    /// <summary>
    /// Incremented before each use, so the first id is 1 and id 0 can mean "no link" on cells and
    /// screens; Reset does not rewind it, so ids are not handed out twice.
    /// </summary>
    private long nextHyperlinkId;
    private long hyperlinkEpoch;
    /// <summary>
    /// Holds at most MaximumHyperlinks destinations; FinishOsc evicts the smallest id, which is the
    /// oldest because ids only grow.
    /// </summary>
    private readonly Dictionary<long, TerminalHyperlink> hyperlinks = new();
    /// <summary>
    /// Cached read-only copy for GetHyperlinksSnapshot; nulled when a link is added or Reset clears
    /// the map.
    /// </summary>
    private IReadOnlyDictionary<long, TerminalHyperlink>? hyperlinkSnapshot;
    private readonly int historyLimit;
    private readonly string ansiPalette;
    private State state = State.Text;
    /// <summary>
    /// High surrogate waiting for its low half; kept across Append calls and dropped on reset or
    /// screen switch.
    /// </summary>
    private char? pendingSurrogate;
    private bool sequenceOverflow;
    /// <summary>
    /// Chooses whether the next DesignateCharset byte sets G1, after ESC ), or G0, after ESC (.
    /// </summary>
    private bool designateG1;
    private DisplayState display = new();
    private bool insertMode;
    /// <summary>
    /// Text and width of the last printed graphic, repeated by CSI b.
    /// </summary>
    private (string Text, int Width)? lastGraphic;
    /// <summary>
    /// Points at emojiAnchor while the most recently written cell may still absorb following runes;
    /// null as soon as anything else is written or the cursor is moved.
    /// </summary>
    private EmojiTail? emojiTail;
    /// <summary>
    /// A single reused tracking record: Put overwrites every field before emojiTail is pointed at
    /// it, so the initial values are never read through emojiTail.
    /// </summary>
    private readonly EmojiTail emojiAnchor = new()
    {
        Text = "",
        Style = null!
    };
    /// <summary>
    /// Sized to 300, the largest column count Resize accepts, so indexing by any valid column stays
    /// in range across resizes.
    /// </summary>
    private readonly bool[] tabStops;

    public long HyperlinkEpoch => hyperlinkEpoch;

    /// <summary>
    /// A link captured from a snapshot stays valid only while the epoch is unchanged and the same
    /// object is still stored under id; eviction, Reset or an epoch bump makes this false.
    /// </summary>
    public bool IsCurrentHyperlink(long sourceEpoch, long id, TerminalHyperlink link) =>
        sourceEpoch == hyperlinkEpoch && id > 0 && hyperlinks.TryGetValue(id, out var current) && ReferenceEquals(current, link);

    public int Columns { get; private set; }
    public int Rows { get; private set; }
    public bool IsAlternateScreen { get; private set; }
    public bool CursorVisible { get; private set; } = true;
    public TerminalCursorShape CursorShape { get; private set; } = TerminalCursorShape.Block;
    public bool CursorBlink { get; private set; } = true;
    public TerminalInputModes InputModes { get; private set; } = new();

    /// <summary>
    /// Both screens start with no lines; the final Resize call validates the size and fills each
    /// screen with blank rows, so it must come after the screens and tab stops exist.
    /// </summary>
    public TerminalBuffer(int columns = 80, int rows = 24, int scrollbackLines = TerminalScrollback.DefaultLines, string ansiPalette = "classic")
    {
        if (scrollbackLines is < 0 or > TerminalScrollback.MaximumLines) throw new ArgumentOutOfRangeException(nameof(scrollbackLines));
        historyLimit = scrollbackLines;
        this.ansiPalette = TerminalAnsiPalette.Normalize(ansiPalette);
        primary = new();
        alternate = new();
        historyProjection = new();
        tabStops = new bool[300];
        ResetTabStops();
        Resize(columns, rows);
    }

    public void Resize(int columns, int rows)
    {
        // Columns must be 10 to 300 and rows 2 to 100; either violation throws with the columns
        // parameter name.
        if (columns is < 10 or > 300 || rows is < 2 or > 100)
            throw new ArgumentOutOfRangeException(nameof(columns));

        // The tracked emoji cell's row and column may not survive the resize, so tracking stops.
        emojiTail = null;
        InvalidateHyperlinkReview();
        // Projections depend on line width, so only a change in column count discards them.
        if (Columns != columns) historyProjection.Clear();
        Columns = columns;
        Rows = rows;
        foreach (var screen in new[] { primary, alternate })
        {
            // Each screen is rebuilt row by row: rows past the new height are dropped without
            // going to history, and each kept row is truncated or padded with blanks. Normalize
            // then repairs wide characters cut in half; for example, going from 80 to 40 columns
            // turns a wide lead at index 39 into a space because its continuation at 40 is gone.
            var old = screen.Lines.ToArray();
            screen.Lines.Clear();
            for (var rowIndex = 0; rowIndex < rows; rowIndex++)
            {
                var line = Blank(new());
                if (rowIndex < old.Length)
                    Array.Copy(old[rowIndex], line, Math.Min(old[rowIndex].Length, columns));
                Normalize(line);
                screen.Lines.Add(line);
            }

            // Cursor and saved cursor are clamped into the new bounds, and the scroll region is
            // reset to the whole screen.
            screen.Column = Math.Clamp(screen.Column, 0, columns - 1);
            screen.Row = Math.Clamp(screen.Row, 0, rows - 1);
            screen.SavedColumn = Math.Clamp(screen.SavedColumn, 0, columns - 1);
            screen.SavedRow = Math.Clamp(screen.SavedRow, 0, rows - 1);
            screen.Top = 0;
            screen.Bottom = rows - 1;
            screen.NoWrapLastWrite = false;
        }
    }

    public void Append(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        foreach (var character in text)
        {
            // CAN and SUB abort any sequence in progress and discard its buffers; if the aborted
            // OSC was a hyperlink one, the current link is dropped too.
            if (state != State.Text && character is '\u0018' or '\u001A')
            {
                if (state is State.Osc or State.OscEscape && IsHyperlinkOsc()) Active.HyperlinkId = 0;
                state = State.Text;
                sequence.Clear();
                sequenceOverflow = false;
                osc.Clear();
                oscOverflow = false;
                emojiTail = null;
                continue;
            }

            // C0 controls other than ESC, and DEL, are executed at once in the text, escape, CSI
            // and charset states without ending the sequence; for example a CR inside a CSI moves
            // the cursor and the CSI continues. In the OSC and string states they go to those
            // handlers instead.
            if ((state == State.Text || state is State.Escape or State.Csi or State.DesignateCharset) && character != '\u001B' && character is < ' ' or '\u007F')
            {
                Text(character);
                continue;
            }

            switch (state)
            {
                case State.Text:
                    Text(character);
                    break;
                case State.Escape:
                    // Any final byte not listed below simply returns to text. Only ESC [ keeps
                    // emoji tracking, because SGR sequences leave the tracked cell extendable.
                    state = State.Text;
                    if (character != '[') emojiTail = null;
                    switch (character)
                    {
                        case '\u001B': state = State.Escape; break;
                        // ESC H sets a tab stop at the cursor; the column is clamped because a
                        // write under autowrap can leave Column equal to Columns.
                        case 'H': tabStops[Math.Min(Active.Column, Columns - 1)] = true; break;
                        case '[': sequence.Clear(); sequenceOverflow = false; state = State.Csi; break;
                        case ']': osc.Clear(); oscOverflow = false; state = State.Osc; break;
                        // DCS, PM and APC strings are consumed and ignored until ST.
                        case 'P' or '^' or '_': state = State.String; break;
                        case '(' or ')':
                            designateG1 = character == ')';
                            state = State.DesignateCharset;
                            break;
                        case '7': SaveCursor(); break;
                        case '8': RestoreCursor(); break;
                        case 'D': NewLine(); break;
                        case 'E': Active.Column = 0; NewLine(); break;
                        case 'M': ReverseIndex(); break;
                        case 'c': Reset(); break;
                    }
                    break;
                case State.Csi:
                    // An ESC inside a CSI abandons it and starts a new escape; bytes from '@' to
                    // '~' end the sequence, and everything else is buffered up to 128 characters.
                    if (character == '\u001B') state = State.Escape;
                    else if (character is >= '@' and <= '~')
                    {
                        if (!sequenceOverflow) Csi(character);
                        else emojiTail = null;
                        state = State.Text;
                    }
                    else if (sequence.Length < 128) sequence.Append(character);
                    else sequenceOverflow = true;
                    break;
                case State.Osc:
                    // OSC ends on BEL or on ESC \.
                    if (character == '\u0007') FinishOsc();
                    else if (character == '\u001B') state = State.OscEscape;
                    else AppendOsc(character);
                    break;
                case State.OscEscape:
                    // An ESC not followed by a backslash is kept as a literal ESC in the OSC text,
                    // so "ESC x" appends both characters; a second ESC keeps waiting for the
                    // terminator.
                    if (character == '\\') FinishOsc();
                    else { AppendOsc('\u001B'); if (character == '\u001B') state = State.OscEscape; else if (character == '\u0007') FinishOsc(); else { AppendOsc(character); state = State.Osc; } }
                    break;
                case State.String:
                    if (character == '\u001B') state = State.StringEscape;
                    break;
                case State.StringEscape:
                    // ESC \ ends the string, another ESC keeps waiting, and any other character
                    // returns to skipping string content.
                    state = character == '\\' ? State.Text : character == '\u001B' ? State.StringEscape : State.String;
                    break;
                case State.DesignateCharset:
                    // '0' selects the graphics set and 'B' the normal set for the chosen slot;
                    // other final bytes change nothing, and ESC starts a new escape.
                    if (character is '0' or 'B')
                        display = designateG1 ? display with { G1Graphics = character == '0' } : display with { G0Graphics = character == '0' };
                    state = character == '\u001B' ? State.Escape : State.Text;
                    break;
            }
        }
    }

    /// <summary>
    /// Returns the replies in the order they were queued and empties the queue, freeing both count
    /// and character budget; returns an empty array when nothing is pending.
    /// </summary>
    public string[] DrainReplies()
    {
        if (replies.Count == 0) return [];
        var drained = replies.ToArray();
        replies.Clear();
        replyCharacters = 0;
        return drained;
    }

    /// <summary>
    /// Every line is copied so later writes do not alter the snapshot; the cursor column is clamped
    /// because it can sit at Columns while a wrap is pending.
    /// </summary>
    public TerminalScreenSnapshot GetScreenSnapshot() => new(Columns, Rows, Math.Min(Active.Column, Columns - 1),
        Active.Row, CursorVisible, IsAlternateScreen,
        Active.Lines.Select(static line => (IReadOnlyList<TerminalCell>)Array.AsReadOnly(line.ToArray())).ToArray())
    { CursorShape = CursorShape, CursorBlink = CursorBlink, Hyperlinks = GetHyperlinksSnapshot(), HyperlinkEpoch = hyperlinkEpoch };

    /// <summary>
    /// Built once per change and reused; the map is copied, so later additions and evictions do not
    /// alter a snapshot already handed out.
    /// </summary>
    public IReadOnlyDictionary<long, TerminalHyperlink> GetHyperlinksSnapshot() =>
        hyperlinkSnapshot ??= hyperlinks.Count == 0 ? TerminalHyperlink.EmptyMap :
            new ReadOnlyDictionary<long, TerminalHyperlink>(new Dictionary<long, TerminalHyperlink>(hyperlinks));

    private void AppendOsc(char value)
    {
        if (osc.Length < MaximumOscCharacters) osc.Append(value);
        else oscOverflow = true;
    }

    /// <summary>
    /// Matches OSC text that is exactly "8" or starts with "8;".
    /// </summary>
    private bool IsHyperlinkOsc() => osc.Length > 0 && osc[0] == '8' && (osc.Length == 1 || osc[1] == ';');

    /// <summary>
    /// A hyperlink OSC first clears the current link, so a closing OSC 8 or a malformed one ends
    /// linking. A new link opens only when the text was not truncated, has a second ';', passes the
    /// character check and has its remainder after that ';' accepted by TryCreate.
    /// </summary>
    private void FinishOsc()
    {
        state = State.Text;
        if (IsHyperlinkOsc())
        {
            Active.HyperlinkId = 0;
            if (!oscOverflow)
            {
                var sequence = osc.ToString();
                // Searching from index 2 skips the leading "8;", so the separator found is the one
                // that ends the parameter field.
                var separator = sequence.Length >= 2 ? sequence.IndexOf(';', 2) : -1;
                if (separator >= 0 &&
                    !TerminalHyperlink.ContainsUnsafeCharacters(sequence) &&
                    TerminalHyperlink.TryCreate(sequence[(separator + 1)..], out var destination) &&
                    nextHyperlinkId < long.MaxValue)
                {
                    var id = ++nextHyperlinkId;
                    // When the map is full the oldest id is evicted; cells still carrying that id
                    // no longer resolve, and RestoreCursor drops a saved id that has gone.
                    if (hyperlinks.Count == MaximumHyperlinks)
                        hyperlinks.Remove(hyperlinks.Keys.Min());
                    hyperlinks.Add(id, destination);
                    hyperlinkSnapshot = null;
                    Active.HyperlinkId = id;
                }
            }
        }
        // OSC strings other than 8 are discarded here.
        osc.Clear();
        oscOverflow = false;
    }

    /// <summary>
    /// While the alternate screen is active no history is exposed.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<TerminalCell>> GetHistorySnapshot() => IsAlternateScreen
        ? EmptyHistory
        : historySnapshot ??= Array.AsReadOnly(history.ToArray());

    public TerminalHistoryProjection GetHistoryProjection() => historyProjection.Get(GetHistorySnapshot(), Columns);

    public void ClearHistory()
    {
        InvalidateHyperlinkReview();
        history.Clear();
        historyProjection.Clear();
        historySnapshot = null;
    }

    /// <summary>
    /// Produces plain text: history rows, then active rows from the top through the later of the
    /// cursor row and the last non-blank row, each with trailing whitespace trimmed and joined by
    /// '\n'. For example, with the cursor on row 2 and text on row 5, rows 0 to 5 are included.
    /// </summary>
    public string Snapshot()
    {
        var displayedHistory = IsAlternateScreen ? new List<string>() : history.Select(LineText).ToList();
        // FindLastIndex yields -1 when every row is blank; taking the maximum with the cursor row
        // keeps the loop bound at zero or above.
        var used = Math.Max(Active.Row, Active.Lines.FindLastIndex(line => line.Any(c => c.Text is not " " and not "")));
        for (var row = 0; row <= used; row++) displayedHistory.Add(LineText(Active.Lines[row]));
        return string.Join('\n', displayedHistory);
    }

    private void Text(char value)
    {
        // A waiting high surrogate combines with a following low surrogate; otherwise U+FFFD is
        // written in its place and the current character is then handled normally.
        if (pendingSurrogate is { } high)
        {
            pendingSurrogate = null;
            if (char.IsLowSurrogate(value))
            {
                PutRune(new Rune(high, value));
                return;
            }
            emojiTail = null;
            Put("\uFFFD", 1);
        }

        if (char.IsHighSurrogate(value))
        {
            pendingSurrogate = value;
            return;
        }
        // A low surrogate with no high half before it is replaced with U+FFFD.
        if (char.IsLowSurrogate(value)) value = '\uFFFD';

        // Cursor movement controls and charset shifts end emoji tracking; only the movement
        // controls clear the pending no-wrap flag, since SO and SI do not move the cursor.
        switch (value)
        {
            case '\b' or '\t' or '\n' or '\v' or '\f' or '\r' or '\u000E' or '\u000F':
                emojiTail = null;
                break;
        }
        switch (value)
        {
            case '\b' or '\t' or '\n' or '\v' or '\f' or '\r':
                Active.NoWrapLastWrite = false;
                break;
        }
        switch (value)
        {
            // Only the text state reaches here with ESC, because Append routes ESC in the other
            // states to their own handlers.
            case '\u001B':
                state = State.Escape;
                break;
            case '\r':
                Active.Column = 0;
                break;
            case '\n' or '\v' or '\f':
                NewLine();
                break;
            case '\b':
                Active.Column = Math.Max(0, Active.Column - 1);
                break;
            case '\u000E':
                // SO: selects the G1 character set for the following characters.
                display = display with { UseG1 = true };
                break;
            case '\u000F':
                // SI
                display = display with { UseG1 = false };
                break;
            case '\t':
                MoveTab(1, true);
                break;
            default:
                // Other control characters, such as BEL and DEL, are ignored; printable characters
                // go through the charset mapping first.
                if (!char.IsControl(value))
                    PutRune(new Rune(MapCharacter(value)));
                break;
        }
    }

    private void PutRune(Rune rune)
    {
        // When TerminalEmojiPolicy.TryExtend accepts the rune, the tracked cell's text grows
        // instead of a new cell being used.
        if (emojiTail is { } tail)
        {
            if (TerminalEmojiPolicy.TryExtend(tail.Text, tail.PendingJoiner, rune,
                    out var newText, out var newWidth, out var joiner))
            {
                if (newText != tail.Text)
                {
                    // The cluster became wider, for example from 1 to 2 cells, so the cells saved
                    // before the original write are restored and the cluster is written again from
                    // its starting column. The original style and hyperlink are used for that
                    // write, and the current ones are put back afterwards even if Put throws.
                    if (newWidth > tail.Width)
                    {
                        var line = Active.Lines[tail.Row];
                        // BeforeLine exists when insert mode was on, because the insertion shifted
                        // the whole line; otherwise only the cells left of, at and right of the
                        // start column were saved, which covers the three cells a width-2 write
                        // and its ClearRange can touch.
                        if (tail.BeforeLine != null)
                            Array.Copy(tail.BeforeLine, line, Columns);
                        else
                        {
                            if (tail.Left != null) line[tail.BeforeColumn - 1] = tail.Left;
                            line[tail.BeforeColumn] = tail.Center;
                            if (tail.Right != null) line[tail.BeforeColumn + 1] = tail.Right;
                        }
                        Active.Row = tail.Row;
                        Active.Column = tail.BeforeColumn;
                        Active.NoWrapLastWrite = tail.BeforeNoWrap;
                        var style = Active.Style;
                        var hyperlink = Active.HyperlinkId;
                        Active.Style = tail.Style;
                        Active.HyperlinkId = tail.HyperlinkId;
                        try { Put(newText, newWidth); }
                        finally { Active.Style = style; Active.HyperlinkId = hyperlink; }

                        // After the rewrite the tail points at the new lead cell, which may be on
                        // the next line after an autowrap; the saved cells are dropped.
                        var lead = LastLead();
                        tail.Row = Active.Row;
                        tail.Column = lead;
                        tail.BeforeLine = null;
                        tail.Left = tail.Center = tail.Right = null;
                        // If the lead cell does not hold the new text, for example because Put
                        // turned a wide cluster into U+FFFD at the right edge without autowrap,
                        // tracking stops.
                        if (Active.Lines[tail.Row][lead].Text != newText)
                        {
                            emojiTail = null;
                            lastGraphic = (newText, newWidth);
                            return;
                        }
                    }
                    else Active.Lines[tail.Row][tail.Column] =
                        new(newText, tail.Style) { Width = tail.Width, HyperlinkId = tail.HyperlinkId };
                    tail.Text = newText;
                    tail.Width = newWidth;
                    lastGraphic = (newText, newWidth);
                }
                // The joiner flag is kept so the next rune can attach to the cluster.
                tail.PendingJoiner = joiner;
                return;
            }
            tail.PendingJoiner = false;
        }

        // Format characters, keycap marks and variation selectors that do not
        // extend an emoji are dropped.
        if (TerminalCharacterWidth.IsFormat(rune) || rune.Value is 0x20E3 or 0xFE0E or 0xFE0F)
        { emojiTail = null; return; }

        // A rune with width starts a new cell; CanStart decides whether that cell may be tracked
        // for extension, and CanPromote whether the surrounding cells are saved for a later
        // widening.
        var width = TerminalCharacterWidth.GetWidth(rune);
        var value = rune.ToString();
        if (width != 0)
        {
            emojiTail = null;
            lastGraphic = (value, width);
            Put(value, width, TerminalEmojiPolicy.CanStart(rune),
                TerminalEmojiPolicy.CanPromote(rune));
            return;
        }
        emojiTail = null;
        var cells = Active.Lines[Active.Row];
        var i = LastLead();
        // A zero-width rune with no cell before it on the row is shown after a dotted circle in
        // its own cell.
        if (i < 0) { Put("◌" + value, 1); return; }
        // Otherwise it is appended to the last written cell while that cell's text stays within 32
        // UTF-16 units; longer text is dropped.
        if (cells[i].Text.Length + value.Length <= 32) cells[i] = cells[i] with { Text = cells[i].Text + value };
    }

    /// <summary>
    /// Finds the most recently written cell: the cursor column itself when a no-wrap write left the
    /// cursor pinned there, otherwise the column before it, stepping back once more from a
    /// continuation to its lead. For example, after a wide character at columns 4 and 5 the cursor
    /// is at 6, index 5 has width 0, and 4 is returned; at column 0 the result is -1.
    /// </summary>
    private int LastLead()
    {
        var index = Active.NoWrapLastWrite ? Active.Column : Active.Column - 1;
        return index >= 0 && Active.Lines[Active.Row][index].Width == 0 ? --index : index;
    }

    private void Put(string value, int width, bool trackEmoji = false, bool promotable = false)
    {
        // A cell that does not fit either wraps to the start of the next line, scrolling at the
        // bottom margin, or, without autowrap, is written on the last column; a wide character
        // there becomes a width-1 U+FFFD. For example, at column 79 of 80, width 2 gives 81, which
        // is more than 80.
        if (Active.Column + width > Columns)
        {
            if (display.AutoWrap) { Active.Column = 0; NewLine(); }
            else
            {
                Active.Column = Math.Min(Active.Column, Columns - 1);
                if (width == 2) { value = "\uFFFD"; width = 1; }
            }
        }
        var line = Active.Lines[Active.Row];
        EmojiTail? tail = null;
        // The tracking record is filled before writing so that the cells about to be overwritten
        // can still be captured.
        if (trackEmoji && value != "\uFFFD")
        {
            tail = emojiAnchor;
            tail.Text = value;
            tail.Width = width;
            tail.Style = Active.Style;
            tail.HyperlinkId = Active.HyperlinkId;
            tail.Row = Active.Row;
            tail.Column = tail.BeforeColumn = Active.Column;
            tail.BeforeNoWrap = Active.NoWrapLastWrite;
            tail.PendingJoiner = false;
            tail.BeforeLine = null;
            tail.Left = tail.Center = tail.Right = null;
            if (promotable)
            {
                if (insertMode)
                    tail.BeforeLine = line.ToArray();
                else
                {
                    tail.Left = Active.Column > 0 ? line[Active.Column - 1] : null;
                    tail.Center = line[Active.Column];
                    tail.Right = Active.Column + 1 < Columns ? line[Active.Column + 1] : null;
                }
            }
        }
        // Insert mode shifts the rest of the line right by the cell width before writing.
        if (insertMode) ShiftCharacters(width, true);
        // Clearing first splits apart any wide character that the write partly overlaps.
        ClearRange(line, Active.Column, width);
        line[Active.Column++] = new(value, Active.Style) { Width = width, HyperlinkId = Active.HyperlinkId };
        if (width == 2) line[Active.Column++] = new("", Active.Style) { Width = 0, HyperlinkId = Active.HyperlinkId };
        // Without autowrap, filling the last column sets NoWrapLastWrite and pins the cursor on
        // that column; with autowrap, Column may be left equal to Columns until the next write
        // wraps.
        Active.NoWrapLastWrite = !display.AutoWrap && Active.Column == Columns;
        if (!display.AutoWrap) Active.Column = Math.Min(Active.Column, Columns - 1);
        if (tail != null) emojiTail = tail;
    }

    /// <summary>
    /// At the bottom margin the region scrolls up, which can add to history; below the region on
    /// the last row the cursor stays put; otherwise it moves down one row.
    /// </summary>
    private void NewLine()
    {
        Active.NoWrapLastWrite = false;
        Active.Column = Math.Min(Active.Column, Columns - 1);
        if (Active.Row == Active.Bottom) ScrollUp(Active.Top, Active.Bottom, 1, true);
        else if (Active.Row < Rows - 1) Active.Row++;
    }

    private void ReverseIndex()
    {
        Active.NoWrapLastWrite = false;
        Active.Column = Math.Min(Active.Column, Columns - 1);
        // At the top margin the region scrolls down; elsewhere the cursor moves up, never past row
        // 0.
        if (Active.Row == Active.Top) ScrollDown(Active.Top, Active.Bottom, 1);
        else Active.Row = Math.Max(0, Active.Row - 1);
    }

    /// <summary>
    /// The count is clamped to the region height. A removed line goes to history only when
    /// keepHistory is set, the primary screen is active, the region spans the whole screen and
    /// scrollback is enabled; rows pushed out of history are also removed from the projection
    /// cache. New bottom lines use the current style.
    /// </summary>
    private void ScrollUp(int top, int bottom, int count, bool keepHistory)
    {
        count = Math.Min(count, bottom - top + 1);
        for (var i = 0; i < count; i++)
        {
            if (keepHistory && !IsAlternateScreen && top == 0 && bottom == Rows - 1 && historyLimit > 0)
            {
                history.Enqueue(Array.AsReadOnly(Active.Lines[top].ToArray()));
                historySnapshot = null;
                while (history.Count > historyLimit) historyProjection.Remove(history.Dequeue());
            }
            Active.Lines.RemoveAt(top);
            Active.Lines.Insert(bottom, Blank(Active.Style));
        }
    }

    private void ScrollDown(int top, int bottom, int count)
    {
        // Lines at the bottom margin are dropped and blank lines in the current style enter at the
        // top, at most one region height of them.
        for (var i = 0; i < Math.Min(count, bottom - top + 1); i++)
        {
            Active.Lines.RemoveAt(bottom);
            Active.Lines.Insert(top, Blank(Active.Style));
        }
    }

    private void Csi(char operation)
    {
        var raw = sequence.ToString();
        // A final 'q' is handled only when preceded by a space, as in "CSI 4 SP q", and only with
        // digits for a value from 0 to 6: 3 and 4 give an underline, 5 and 6 a bar, and others a
        // block. Blinking is on for 0, 1, 3 and 5, so 4 gives a steady underline.
        if (operation == 'q')
        {
            emojiTail = null;
            if (!raw.EndsWith(' ')) return;
            var span = raw.AsSpan(0, raw.Length - 1);
            var shape = 0;
            if (span.Length > 0)
            {
                foreach (var c in span) if (!char.IsAsciiDigit(c)) return;
                if (!int.TryParse(span, NumberStyles.None, CultureInfo.InvariantCulture, out shape)) return;
            }
            if (shape is < 0 or > 6) return;

            CursorShape = shape switch
            {
                3 or 4 => TerminalCursorShape.Underline,
                5 or 6 => TerminalCursorShape.Bar,
                _ => TerminalCursorShape.Block,
            };
            CursorBlink = shape is 0 or 1 or 3 or 5;
            return;
        }
        var privateMode = raw.StartsWith('?');
        if (privateMode) raw = raw[1..];
        // Any character other than digits and ';' after the optional '?', such as an intermediate
        // byte, makes the sequence be ignored.
        if (raw.Any(c => !char.IsAsciiDigit(c) && c != ';')) { emojiTail = null; return; }
        // Empty parameters read as 0 and too-large ones as 10000, so later counts stay bounded;
        // Parameter then turns 0 into the default.
        var parameters = raw.Split(';').Select(static x => x.Length == 0 ? 0 : int.TryParse(x, out var value) ? Math.Clamp(value, 0, 10_000) : 10_000).ToArray();

        if (operation is 'n' or 't')
        {
            // A query needs exactly one parameter and is skipped while the reply queue is full by
            // count or characters.
            if (parameters.Length != 1 || replies.Count >= MaximumPendingReplies ||
                replyCharacters >= MaximumPendingReplyCharacters) return;

            string? reply = null;
            // Status request 5 answers "ready", and the '?' form of it gets no reply.
            if (operation == 'n' && !privateMode && parameters[0] == 5)
                reply = "\u001b[0n";
            else if (operation == 'n' && parameters[0] == 6)
            {
                // DSR 6 returns the cursor position; origin mode makes it relative to the scroll region.
                var row = Math.Clamp(Active.Row - (display.OriginMode ? Active.Top : 0) + 1, 1, Rows);
                var column = Math.Clamp(Active.Column + 1, 1, Columns);
                reply = FormattableString.Invariant($"\u001b[{(privateMode ? "?" : "")}{row};{column}R");
            }
            else if (operation == 't' && !privateMode && parameters[0] == 18)
                reply = FormattableString.Invariant($"\u001b[8;{Rows};{Columns}t");

            // A reply that would push the character total over the limit is dropped.
            if (reply != null && reply.Length <= MaximumPendingReplyCharacters - replyCharacters)
            {
                replies.Enqueue(reply);
                replyCharacters += reply.Length;
            }
            return;
        }

        // Private sequences other than set and reset are ignored; each listed mode is applied in
        // turn.
        if (privateMode)
        {
            emojiTail = null;
            if (operation is 'h' or 'l')
                foreach (var mode in parameters) PrivateMode(mode, operation == 'h');
            return;
        }

        // SGR returns before emoji tracking is cleared, so a colour change between parts of a
        // cluster does not break it.
        if (operation == 'm') { Sgr(parameters); return; }
        emojiTail = null;
        if (operation == 'b')
        {
            // REP writes the last graphic the given number of times, without emoji tracking;
            // parameter clamping keeps the count at most 10000.
            if (lastGraphic is { } graphic)
                for (var i = 0; i < Parameter(0, 1); i++) Put(graphic.Text, graphic.Width);
            return;
        }
        if (operation == 's') { SaveCursor(); return; }
        if (operation == 'u') { RestoreCursor(); return; }
        if (operation is 'h' or 'l')
        {
            // Only mode 4 is recognised among the non-private modes.
            foreach (var mode in parameters)
            {
                // CSI 4 h/l toggles insert mode (ECMA-48 IRM).
                if (mode == 4) insertMode = operation == 'h';
            }
            return;
        }
        if (operation == 'g')
        {
            // TBC 0 clears the tab stop at the cursor and TBC 3 clears all of them; other values
            // do nothing.
            if (parameters.Length != 1) return;
            if (parameters[0] == 0) tabStops[Math.Min(Active.Column, Columns - 1)] = false;
            else if (parameters[0] == 3) Array.Clear(tabStops);
            return;
        }

        if ("ABCDEFGHIdfJKsu rLMP@XSTZ".Contains(operation))
        {
            // Each of these first cancels a pending no-wrap write and pulls a cursor at Columns
            // back onto the last column, so the cases below start from a valid column.
            Active.NoWrapLastWrite = false;
            Active.Column = Math.Min(Active.Column, Columns - 1);
            switch (operation)
            {
                case 'A': MoveVertical(-Parameter(0, 1)); break;
                case 'B': MoveVertical(Parameter(0, 1)); break;
                case 'C': Active.Column = Math.Min(Columns - 1, Active.Column + Parameter(0, 1)); break;
                case 'D': Active.Column = Math.Max(0, Active.Column - Parameter(0, 1)); break;
                case 'E': MoveVertical(Parameter(0, 1)); Active.Column = 0; break;
                case 'F': MoveVertical(-Parameter(0, 1)); Active.Column = 0; break;
                case 'I': MoveTab(Parameter(0, 1), true); break;
                case 'Z': MoveTab(Parameter(0, 1), false); break;
                case 'G': Active.Column = Math.Clamp(Parameter(0, 1) - 1, 0, Columns - 1); break;
                case 'd': PositionRow(Parameter(0, 1)); break;
                // CUP: the row goes through PositionRow so origin mode applies, and the column is
                // 1-based and clamped to the line.
                case 'H' or 'f': PositionRow(Parameter(0, 1)); Active.Column = Math.Clamp(Parameter(1, 1) - 1, 0, Columns - 1); break;
                case 'J': EraseDisplay(Parameter(0, 0)); break;
                case 'K': EraseLine(Parameter(0, 0)); break;
                case 'r':
                    // DECSTBM needs top above bottom and both on screen, and then homes the
                    // cursor; for example "CSI 5;10 r" sets Top 4 and Bottom 9, and a missing
                    // bottom defaults to the last row.
                    var top = Parameter(0, 1) - 1; var bottom = Parameter(1, Rows) - 1;
                    if (top < bottom && top >= 0 && bottom < Rows) { Active.Top = top; Active.Bottom = bottom; HomeCursor(); }
                    break;
                // IL and DL act only when the cursor is inside the region, shifting lines between
                // the cursor row and the bottom margin; deleted lines never go to history.
                case 'L': if (InMargins()) ScrollDown(Active.Row, Active.Bottom, Parameter(0, 1)); break;
                case 'M': if (InMargins()) ScrollUp(Active.Row, Active.Bottom, Parameter(0, 1), false); break;
                // SU passes keepHistory, but ScrollUp still saves rows only when the region covers
                // the whole screen.
                case 'S': ScrollUp(Active.Top, Active.Bottom, Parameter(0, 1), true); break;
                case 'T': ScrollDown(Active.Top, Active.Bottom, Parameter(0, 1)); break;
                case '@': ShiftCharacters(Parameter(0, 1), true); break;
                case 'P': ShiftCharacters(Parameter(0, 1), false); break;
                case 'X':
                    // ECH is limited to the columns left on the line.
                    ClearRange(Active.Lines[Active.Row], Active.Column, Math.Min(Parameter(0, 1), Columns - Active.Column));
                    break;
            }
        }

        // Missing or zero parameters take the fallback; for example "CSI ;5H" parses to [0, 5] and
        // gives row 1, column 5.
        int Parameter(int i, int fallback = 1) => i >= parameters.Length || parameters[i] == 0 ? fallback : parameters[i];
    }

    private void ResetTabStops()
    {
        Array.Clear(tabStops);
        // Stops go at every eighth column starting at 8; column 0 has none.
        for (var i = 8; i < tabStops.Length; i += 8) tabStops[i] = true;
    }

    /// <summary>
    /// Walks count stops in the given direction and stops at the screen edge if it runs out. For
    /// example, from column 3 with the default stops one forward tab lands on 8, two on 16, and a
    /// backward tab from 3 lands on 0.
    /// </summary>
    private void MoveTab(int count, bool forward)
    {
        Active.NoWrapLastWrite = false;
        Active.Column = Math.Min(Active.Column, Columns - 1);
        var step = forward ? 1 : -1;
        var edge = forward ? Columns - 1 : 0;
        for (var index = Active.Column + step; index >= 0 && index < Columns; index += step)
            if (tabStops[index] && --count == 0) { Active.Column = index; return; }
        Active.Column = edge;
    }

    private bool InMargins() => Active.Row >= Active.Top && Active.Row <= Active.Bottom;

    private void PrivateMode(int mode, bool enabled)
    {
        if (mode == 1) InputModes = InputModes with { ApplicationCursorKeys = enabled };
        else if (mode == 1006) InputModes = InputModes with { SgrMouse = enabled };
        else if (mode is 1000 or 1002 or 1003)
        {
            // Enabling one mouse mode replaces any other; disabling any of 1000, 1002 or 1003
            // turns tracking off entirely, so "?1000l" also ends Drag tracking.
            var requested = mode switch
            {
                1000 => TerminalMouseTracking.Buttons,
                1002 => TerminalMouseTracking.Drag,
                _ => TerminalMouseTracking.Any
            };
            InputModes = InputModes with { MouseTracking = enabled ? requested : TerminalMouseTracking.Off };
        }
        else if (mode == 2004) InputModes = InputModes with { BracketedPaste = enabled };
        else if (mode == 6) { Active.NoWrapLastWrite = false; display = display with { OriginMode = enabled }; HomeCursor(); }
        else if (mode == 7) { Active.NoWrapLastWrite = false; display = display with { AutoWrap = enabled }; if (!enabled) Active.Column = Math.Min(Active.Column, Columns - 1); }
        else if (mode == 25) CursorVisible = enabled;
        else if (mode is 47 or 1047 or 1049)
        {
            // 47 switches screens without clearing, 1047 also clears the alternate screen on
            // entry, and 1049 additionally saves the cursor on the primary screen before entering
            // and restores it after leaving; a request for the screen already shown does nothing.
            if (enabled == IsAlternateScreen) return;
            if (enabled && mode == 1049) SaveCursor();
            if (enabled && mode is 1047 or 1049) ClearScreen(alternate);
            InvalidateHyperlinkReview();
            IsAlternateScreen = enabled;
            Active.NoWrapLastWrite = false;
            if (!enabled && mode == 1049) RestoreCursor();
            // After the switch the cursor of the newly active screen is clamped to the current
            // origin and wrap modes.
            if (display.OriginMode) Active.Row = Math.Clamp(Active.Row, Active.Top, Active.Bottom);
            if (!display.AutoWrap) Active.Column = Math.Min(Active.Column, Columns - 1);
            pendingSurrogate = null;
        }
    }

    private void Sgr(int[] parameters)
    {
        // Parameters apply left to right, each starting from the style the previous one left; 0
        // resets to the default style.
        for (var i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];
            var style = Active.Style;
            switch (p)
            {
                case 0: style = new(); break;
                case 1: style = style with { Bold = true }; break;
                case 2: style = style with { Faint = true }; break;
                case 3: style = style with { Italic = true }; break;
                case 9: style = style with { StrikeThrough = true }; break;
                case 4: style = style with { Underline = true }; break;
                case 7: style = style with { Inverse = true }; break;
                case 22: style = style with { Bold = false, Faint = false }; break;
                case 23: style = style with { Italic = false }; break;
                case 29: style = style with { StrikeThrough = false }; break;
                case 24: style = style with { Underline = false }; break;
                case 27: style = style with { Inverse = false }; break;
                case 39: style = style with { Foreground = null }; break;
                case 49: style = style with { Background = null }; break;
                case >= 30 and <= 37: style = style with { Foreground = Palette(p - 30) }; break;
                case >= 40 and <= 47: style = style with { Background = Palette(p - 40) }; break;
                case >= 90 and <= 97: style = style with { Foreground = Palette(p - 90 + 8) }; break;
                case >= 100 and <= 107: style = style with { Background = Palette(p - 100 + 8) }; break;
                // Extended colour reads "38;5;n" as a palette index, ignoring n above 255 but
                // still consuming it, or "38;2;r;g;b" as a packed RGB value; for example
                // 2;255;128;0 gives 0xFF8000. Any other form ends processing of the remaining
                // parameters.
                case 38 or 48:
                    int? color = null;
                    if (i + 2 < parameters.Length && parameters[i + 1] == 5)
                    {
                        if (parameters[i + 2] <= 255) color = Palette(parameters[i + 2]);
                        i += 2;
                    }
                    else if (i + 4 < parameters.Length && parameters[i + 1] == 2)
                    {
                        var rgb = parameters.Skip(i + 2).Take(3);
                        if (rgb.All(static x => x <= 255))
                            color = (parameters[i + 2] << 16) | (parameters[i + 3] << 8) | parameters[i + 4];
                        i += 4;
                    }
                    else return;
                    if (color is { } c) style = p == 38 ? style with { Foreground = c } : style with { Background = c };
                    break;
            }
            Active.Style = style;
        }
    }

    private int Palette(int index) => TerminalAnsiPalette.Resolve(ansiPalette, index);

    /// <summary>
    /// ICH and DCH, clamped to the columns right of the cursor. Insert clears a wide pair when the
    /// cursor is on its continuation, shifts right and drops cells past the edge; delete clears the
    /// range, shifts left and fills the end with blanks. Normalize then repairs wide characters
    /// split at the edge.
    /// </summary>
    private void ShiftCharacters(int count, bool insert)
    {
        var line = Active.Lines[Active.Row];
        var start = Active.Column;
        count = Math.Min(count, Columns - start);
        if (insert)
        {
            if (line[start].Width == 0) ClearRange(line, start, 1);
            Array.Copy(line, start, line, start + count, Columns - start - count);
            Array.Fill(line, new(" ", Active.Style), start, count);
        }
        else
        {
            ClearRange(line, start, count);
            Array.Copy(line, start + count, line, start, Columns - start - count);
            Array.Fill(line, new(" ", Active.Style), Columns - count, count);
        }
        Normalize(line);
    }

    /// <summary>
    /// Mode 0 erases from the cursor to the end, 1 from the start through the cursor, and 2 the
    /// whole line; other modes do nothing. For example, mode 1 at column 10 clears 11 cells
    /// starting at 0.
    /// </summary>
    private void EraseLine(int mode)
    {
        var start = mode is 1 or 2 ? 0 : Active.Column;
        var count = (mode is 0 or 2 ? Columns : Active.Column + 1) - start;
        if (mode is >= 0 and <= 2) ClearRange(Active.Lines[Active.Row], start, count);
    }

    /// <summary>
    /// Mode 3 clears only the scrollback, and only while the primary screen is active; mode 2
    /// blanks every row; modes 0 and 1 erase the cursor line part and every row after or before it.
    /// </summary>
    private void EraseDisplay(int mode)
    {
        if (mode is 2 or 3) InvalidateHyperlinkReview();
        if (mode == 3)
        {
            if (!IsAlternateScreen) { history.Clear(); historyProjection.Clear(); historySnapshot = null; }
            return;
        }
        if (mode == 2)
        {
            foreach (var line in Active.Lines) ClearRange(line, 0, Columns);
            return;
        }
        EraseLine(mode);
        if (mode == 0) for (var row = Active.Row + 1; row < Rows; row++) ClearRange(Active.Lines[row], 0, Columns);
        if (mode == 1) for (var row = 0; row < Active.Row; row++) ClearRange(Active.Lines[row], 0, Columns);
    }

    /// <summary>
    /// Blanks count cells in the current style; if the range starts on a continuation cell its lead
    /// is blanked too, and a continuation just past the end is blanked, so no half of a wide
    /// character is left behind.
    /// </summary>
    private void ClearRange(TerminalCell[] line, int start, int count)
    {
        if (count == 0) return;
        if (start > 0 && line[start].Width == 0) line[start - 1] = new(" ", Active.Style);
        var end = start + count;
        if (end < Columns && line[end].Width == 0) line[end] = new(" ", Active.Style);
        Array.Fill(line, new(" ", Active.Style), start, count);
    }

    private static void Normalize(TerminalCell[] line)
    {
        // A continuation with no wide lead before it, or a wide lead with no continuation after
        // it, becomes a space that keeps its style.
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i].Width == 0 && (i == 0 || line[i - 1].Width != 2)) line[i] = new(" ", line[i].Style);
            if (line[i].Width == 2 && (i == line.Length - 1 || line[i + 1].Width != 0)) line[i] = new(" ", line[i].Style);
        }
    }

    /// <summary>
    /// The saved state belongs to the active screen and includes the display modes, so origin,
    /// autowrap and charset choices come back on restore.
    /// </summary>
    private void SaveCursor()
    {
        Active.SavedColumn = Active.Column;
        Active.SavedRow = Active.Row;
        Active.SavedStyle = Active.Style;
        Active.SavedDisplay = display;
        Active.SavedHyperlinkId = Active.HyperlinkId;
    }

    private void RestoreCursor()
    {
        Active.NoWrapLastWrite = false;
        display = Active.SavedDisplay;
        // The column may be restored to Columns when autowrap is on, which recreates a pending
        // wrap; the row is clamped to the margins under origin mode.
        Active.Column = Math.Clamp(Active.SavedColumn, 0, display.AutoWrap ? Columns : Columns - 1);
        Active.Row = Math.Clamp(Active.SavedRow, display.OriginMode ? Active.Top : 0, display.OriginMode ? Active.Bottom : Rows - 1);
        Active.Style = Active.SavedStyle;
        // A saved hyperlink that has since been evicted or cleared is not restored.
        Active.HyperlinkId = hyperlinks.ContainsKey(Active.SavedHyperlinkId) ? Active.SavedHyperlinkId : 0;
    }

    private void HomeCursor() { Active.Row = display.OriginMode ? Active.Top : 0; Active.Column = 0; }

    /// <summary>
    /// Under origin mode rows count from the top margin and stay inside the region; for example,
    /// with Top 4, row 3 becomes 6.
    /// </summary>
    private void PositionRow(int oneBasedRow) =>
        Active.Row = display.OriginMode ? Math.Clamp(Active.Top + oneBasedRow - 1, Active.Top, Active.Bottom)
            : Math.Clamp(oneBasedRow - 1, 0, Rows - 1);

    /// <summary>
    /// Inside the region, or under origin mode, movement stops at the margins; outside it stops at
    /// the screen edges. For example, with Top 5 and the cursor on row 2, moving up 10 ends on row
    /// 0.
    /// </summary>
    private void MoveVertical(int delta)
    {
        var top = display.OriginMode || Active.Row >= Active.Top ? Active.Top : 0;
        var bottom = display.OriginMode || Active.Row <= Active.Bottom ? Active.Bottom : Rows - 1;
        Active.Row = delta < 0 ? Math.Max(top, Active.Row + delta) : Math.Min(bottom, Active.Row + delta);
    }

    private char MapCharacter(char value)
    {
        // Mapping applies only when the set in use, G1 after SO or G0 otherwise, is designated as
        // graphics; characters from '_' to '~' become line-drawing and symbol glyphs, and all
        // others pass through unchanged.
        if (!(display.UseG1 ? display.G1Graphics : display.G0Graphics)) return value;
        return value switch
        {
            '_' => '\u00a0',
            '`' => '◆',
            'a' => '▒',
            'b' => '␉',
            'c' => '␌',
            'd' => '␍',
            'e' => '␊',
            'f' => '°',
            'g' => '±',
            'h' => '␤',
            'i' => '␋',
            'j' => '┘',
            'k' => '┐',
            'l' => '┌',
            'm' => '└',
            'n' => '┼',
            'o' => '⎺',
            'p' => '⎻',
            'q' => '─',
            'r' => '⎼',
            's' => '⎽',
            't' => '├',
            'u' => '┤',
            'v' => '┴',
            'w' => '┬',
            'x' => '│',
            'y' => '≤',
            'z' => '≥',
            '{' => 'π',
            '|' => '≠',
            '}' => '£',
            '~' => '·',
            _ => value
        };
    }

    private TerminalCell[] Blank(TerminalStyle style) => Enumerable.Repeat(new TerminalCell(" ", style), Columns).ToArray();
    /// <summary>
    /// Continuation cells hold empty text, so a wide character contributes its text once; trailing
    /// whitespace is trimmed.
    /// </summary>
    private static string LineText(IEnumerable<TerminalCell> line) => string.Concat(line.Select(c => c.Text)).TrimEnd();

    /// <summary>
    /// Returns a screen to its initial state: blank rows in the default style, cursor and saved
    /// cursor at the origin, a full-screen region and no hyperlink.
    /// </summary>
    private void ClearScreen(Screen screen)
    {
        screen.Lines.Clear();
        screen.Style = screen.SavedStyle = new();
        screen.SavedDisplay = new();
        for (var i = 0; i < Rows; i++) screen.Lines.Add(Blank(screen.Style));
        screen.Row = screen.Column = screen.SavedRow = screen.SavedColumn = screen.Top = 0;
        screen.Bottom = Rows - 1;
        screen.NoWrapLastWrite = false;
        screen.HyperlinkId = screen.SavedHyperlinkId = 0;
    }

    private void InvalidateHyperlinkReview()
    {
        // Saturates at long.MaxValue so the counter never wraps.
        if (hyperlinkEpoch < long.MaxValue) hyperlinkEpoch++;
    }

    /// <summary>
    /// ESC c clears history, hyperlinks, pending OSC and replies, both screens and every mode, and
    /// returns to the primary screen; nextHyperlinkId is kept so earlier ids are not reused.
    /// </summary>
    private void Reset()
    {
        InvalidateHyperlinkReview();
        history.Clear(); historyProjection.Clear(); historySnapshot = null;
        hyperlinks.Clear(); hyperlinkSnapshot = null;
        osc.Clear(); oscOverflow = false;
        replies.Clear(); replyCharacters = 0;
        ClearScreen(primary);
        ClearScreen(alternate);
        IsAlternateScreen = false;
        CursorVisible = true;
        CursorShape = TerminalCursorShape.Block;
        CursorBlink = true;
        pendingSurrogate = null;
        InputModes = new();
        display = new();
        insertMode = false;
        lastGraphic = null;
        emojiTail = null;
        ResetTabStops();
        emojiAnchor.Text = "";
        emojiAnchor.BeforeLine = null;
        emojiAnchor.Left = emojiAnchor.Center = emojiAnchor.Right = null;
        emojiAnchor.Style = primary.Style;
    }

    /// <summary>
    /// Per-screen state, so primary and alternate each keep their own lines, cursor, style, margins
    /// and saved cursor.
    /// </summary>
    private sealed class Screen
    {
        public readonly List<TerminalCell[]> Lines = new();
        public TerminalStyle Style = new();
        public int Column, Row, SavedColumn, SavedRow;
        public TerminalStyle SavedStyle = new();
        public DisplayState SavedDisplay = new();
        public int Top, Bottom;
        public bool NoWrapLastWrite;
        public long HyperlinkId;
        public long SavedHyperlinkId;
    }

    /// <summary>
    /// Modes saved and restored with the cursor: origin mode, autowrap, the graphics flag for G0
    /// and G1, and which of the two is in use.
    /// </summary>
    private sealed record DisplayState(
        bool OriginMode = false,
        bool AutoWrap = true,
        bool G0Graphics = false,
        bool G1Graphics = false,
        bool UseG1 = false);

    /// <summary>
    /// Row and Column locate the tracked lead cell; the Before fields and the saved cells record
    /// the state before the original write so PutRune can undo it when the cluster widens.
    /// </summary>
    private sealed class EmojiTail
    {
        public required string Text;
        public required TerminalStyle Style;
        public int Width, Row, Column, BeforeColumn;
        public long HyperlinkId;
        public bool PendingJoiner, BeforeNoWrap;
        public TerminalCell[]? BeforeLine;
        public TerminalCell? Left, Center, Right;
    }

    private enum State { Text, Escape, Csi, Osc, OscEscape, String, StringEscape, DesignateCharset }

    /// <summary>
    /// Shared empty result returned while the alternate screen is active.
    /// </summary>
    private static readonly IReadOnlyList<IReadOnlyList<TerminalCell>> EmptyHistory = Array.AsReadOnly(Array.Empty<IReadOnlyList<TerminalCell>>());
}
