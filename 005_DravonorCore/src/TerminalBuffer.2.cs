using System.Text;

namespace Dravonor.Core;

// Interprets a terminal control stream into a plain-text screen buffer. This
// intentionally supports the common coordinate/erase subset; unsupported
// terminal features are ignored rather than leaking.
public sealed class TerminalBuffer
{
    private enum State { Text, Escape, Csi, Osc, OscEscape, IgnoreCharset }
    private readonly List<char[]> screen = new();
    private readonly Queue<string> history = new();
    private readonly StringBuilder sequence = new();
    private readonly int historyLimit;
    private int column, row, savedColumn, savedRow;
    private State state;
    private char? pendingSurrogate;

    public int Columns { get; private set; }
    public int Rows { get; private set; }

    public TerminalBuffer(int columns = 80, int rows = 24, int scrollbackLines = 300)
    {
        // Scrollback of 0 disables history entirely.
        if (scrollbackLines is < 0 or > 5000) throw new ArgumentOutOfRangeException(nameof(scrollbackLines));
        historyLimit = scrollbackLines;
        Resize(columns, rows);
    }

    public void Resize(int columns, int rows)
    {
        if (columns is < 10 or > 300 || rows is < 2 or > 100) throw new ArgumentOutOfRangeException(nameof(columns));
        // Rows are copied by index, so shrinking drops bottom rows and narrowing truncates each
        // row on the right.
        var oldScreen = screen.ToArray();
        Columns = columns; Rows = rows;
        screen.Clear();
        for (var r = 0; r < rows; ++r)
        {
            var line = Blank();
            if (r < oldScreen.Length) Array.Copy(oldScreen[r], line, Math.Min(oldScreen[r].Length, columns));
            // Resizing can split a surrogate pair when the terminal becomes narrower.
            if (char.IsHighSurrogate(line[^1])) line[^1] = ' ';
            screen.Add(line);
        }
        column = Math.Clamp(column, 0, columns - 1);
        row = Math.Clamp(row, 0, rows - 1);
    }

    public void Append(string text)
    {
        foreach (var ch in text) switch (state)
        {
            case State.Text: Text(ch); break;
            case State.Escape:
                state = State.Text;
                switch (ch)
                {
                    case '[': sequence.Clear(); state = State.Csi; break;
                    case ']': state = State.Osc; break;
                    case '(' or ')': state = State.IgnoreCharset; break;
                    case '7': savedColumn = column; savedRow = row; break;
                    case '8': RestoreCursor(); break;
                    case 'D': NewLine(); break;
                    case 'E': column = 0; NewLine(); break;
                    case 'c': Clear(); break;
                    default: break;
                }
                break;
            case State.Csi:
                // A final byte in '@'..'~' ends the sequence; runaway parameter text over 128
                // characters is dropped so a malformed stream cannot grow the builder without
                // bound.
                if (ch is >= '@' and <= '~') { Csi(ch); state = State.Text; }
                else if (sequence.Length < 128) sequence.Append(ch);
                else { sequence.Clear(); state = State.Text; }
                break;
            case State.Osc:
                if (ch == '\a') state = State.Text;
                else if (ch == '\x1B') state = State.OscEscape;
                break;
            // Inside OSC, ESC followed by '\' is the string terminator; any other character
            // returns to OSC and is discarded.
            case State.OscEscape: state = ch == '\\' ? State.Text : State.Osc; break;
            case State.IgnoreCharset: state = State.Text; break;
        }
    }

    // Returns the scrollback followed by the screen up to the cursor or the
    // last non-blank line, whichever is lower.
    public string Snapshot()
    {
        var lines = new List<string>(history);
        // FindLastIndex returns -1 on an all-blank screen, so the cursor row still bounds the
        // output.
        var visibleUntil = Math.Max(row, screen.FindLastIndex(line => line.Any(c => c != ' ')));
        for (var r = 0; r <= visibleUntil; ++r) lines.Add(new string(screen[r]).TrimEnd());
        return string.Join('\n', lines);
    }

    private void Text(char value)
    {
        if (pendingSurrogate is { } high)
        {
            pendingSurrogate = null;
            if (char.IsLowSurrogate(value))
            {
                // One cell per code unit keeps cursor/deletion math symmetrical
                // with C# strings instead of pretending full-width layout.
                if (column + 2 > Columns) { column = 0; NewLine(); }
                screen[row][column++] = high; screen[row][column++] = value;
                return;
            }
            // A high surrogate not followed by a low one becomes a replacement character, then the
            // current character is still processed normally.
            Text('\uFFFD');
        }
        if (char.IsHighSurrogate(value)) { pendingSurrogate = value; return; }
        if (char.IsLowSurrogate(value)) value = '\uFFFD';
        switch (value)
        {
            case '\x1B': state = State.Escape; break;
            case '\r': column = 0; break;
            case '\n': NewLine(); break;
            case '\b': column = Math.Max(0, column - 1); break;
            // Tab stops every 8 columns, e.g. column 13 goes to 16, but never past the last
            // column.
            case '\t': column = Math.Min(Columns - 1, (column / 8 + 1) * 8); break;
            default:
                if (char.IsControl(value)) break;
                // Wrapping is deferred until the next printable character, so filling the last
                // column leaves the cursor at Columns without scrolling yet.
                if (column >= Columns) { column = 0; NewLine(); }
                screen[row][column++] = value;
                break;
        }
    }

    private void NewLine()
    {
        // Only the bottom row scrolls; the top line moves into history, which keeps at most
        // historyLimit lines, oldest dropped first.
        if (row < Rows - 1) { ++row; return; }
        if (historyLimit > 0)
        {
            history.Enqueue(new string(screen[0]).TrimEnd());
            while (history.Count > historyLimit) history.Dequeue();
        }
        screen.RemoveAt(0);
        screen.Add(Blank());
    }

    private void Csi(char operation)
    {
        if (!"ABCDEFGHdfJKsu".Contains(operation)) return;
        var raw = sequence.ToString();
        if (raw.StartsWith('?') || raw.StartsWith('>')) return; // DEC private modes, not text coordinates.
        // Parameters are clamped to 0..10000 so sums like row + P(0) cannot overflow, and blank or
        // non-numeric fields read as 0, e.g. "5;;x" gives [5, 0, 0].
        var parameters = raw.Split(';').Select(x => int.TryParse(x, out var n) ? Math.Clamp(n, 0, 10000) : 0).ToArray();
        // Column may equal Columns after writing the last cell; clamping here keeps relative moves
        // and erase ranges inside the row.
        column = Math.Min(column, Columns - 1);
        // A zero or missing parameter means the fallback, so ESC[0A and ESC[A both move up one
        // row; erase calls pass fallback 0 to keep mode 0 as the default.
        int P(int index, int fallback = 1) => index < parameters.Length && parameters[index] != 0 ? parameters[index] : fallback;
        switch (operation)
        {
            case 'A': row = Math.Max(0, row - P(0)); break;
            case 'B': row = Math.Min(Rows - 1, row + P(0)); break;
            case 'C': column = Math.Min(Columns - 1, column + P(0)); break;
            case 'D': column = Math.Max(0, column - P(0)); break;
            case 'E': row = Math.Min(Rows - 1, row + P(0)); column = 0; break;
            case 'F': row = Math.Max(0, row - P(0)); column = 0; break;
            case 'G': column = Math.Clamp(P(0) - 1, 0, Columns - 1); break;
            case 'd': row = Math.Clamp(P(0) - 1, 0, Rows - 1); break;
            case 'H' or 'f': row = Math.Clamp(P(0) - 1, 0, Rows - 1); column = Math.Clamp(P(1) - 1, 0, Columns - 1); break;
            case 'J': EraseDisplay(P(0, 0)); break;
            case 'K': EraseLine(P(0, 0)); break;
            case 's': savedColumn = column; savedRow = row; break;
            case 'u': RestoreCursor(); break;
        }
    }

    private void EraseLine(int mode)
    {
        // Mode 0 erases cursor to end, 1 start to cursor inclusive, 2 the whole line; other modes
        // change nothing.
        var start = mode is 1 or 2 ? 0 : column;
        var end = mode is 0 or 2 ? Columns : column + 1;
        if (mode is >= 0 and <= 2) Array.Fill(screen[row], ' ', start, end - start);
    }

    private void EraseDisplay(int mode)
    {
        // Mode 3 clears only scrollback and leaves the visible screen.
        if (mode == 3) { history.Clear(); return; }
        if (mode == 2) foreach (var line in screen) Array.Fill(line, ' ');
        else
        {
            EraseLine(mode);
            if (mode == 0) for (var r = row + 1; r < Rows; ++r) Array.Fill(screen[r], ' ');
            if (mode == 1) for (var r = 0; r < row; ++r) Array.Fill(screen[r], ' ');
        }
    }

    private void RestoreCursor()
    {
        column = Math.Clamp(savedColumn, 0, Columns - 1);
        row = Math.Clamp(savedRow, 0, Rows - 1);
    }

    /// <summary>
    /// Uses the current Columns, so Resize sets it before building lines.
    /// </summary>
    private char[] Blank() => Enumerable.Repeat(' ', Columns).ToArray();

    private void Clear()
    {
        history.Clear();
        foreach (var line in screen) Array.Fill(line, ' ');
        row = column = 0;
    }
}
