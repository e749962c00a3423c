/*
 * Checks that TerminalBuffer interprets SGR colours, cursor positioning, line erase and the
 * alternate screen. Text and styles are restored when leaving the alternate screen, and the first
 * line survives a resize.
 */
using Dravonor.Core;

namespace Dravonor.Tests.Core;

public class TerminalBufferTests
{
    [Fact]
    public void AppendInterpretsColoursMovesEraseAndAlternateScreen()
    {
        var buffer = new TerminalBuffer(20, 4, 300);
        // "red plain" fills columns 1–9, so CUP 1;10 puts X right after it. On row 2, CUP 2;3
        // followed by EL erases from column 3, which leaves "li".
        buffer.Append("\x1b[31mred\x1b[0m plain\r\nline2\x1b[1;10HX\x1b[2;3H\x1b[K");
        var screen = buffer.GetScreenSnapshot();
        // Red maps to 0x800000, and the reset before " plain" leaves the cell at index 4 with no
        // foreground.
        Assert.Equal(0x800000, screen.Lines[0][0].Style.Foreground);
        Assert.Null(screen.Lines[0][4].Style.Foreground);
        Assert.Equal("red plainX\nli", buffer.Snapshot());

        // Mode 1049 switches to a separate screen, which is cleared and written. Leaving it brings
        // back the main screen unchanged.
        buffer.Append("\x1b[?1049h\x1b[2Jalt");
        Assert.True(buffer.GetScreenSnapshot().IsAlternateScreen);
        Assert.Equal("alt", buffer.Snapshot());
        buffer.Append("\x1b[?1049l");
        Assert.Equal("red plainX\nli", buffer.Snapshot());

        buffer.Resize(12, 2);
        screen = buffer.GetScreenSnapshot();
        Assert.Equal((12, 2), (screen.Columns, screen.Rows));
        Assert.Equal("red plainX", string.Concat(screen.Lines[0].Select(c => c.Text)).TrimEnd());
    }
}
