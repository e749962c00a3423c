/*
 * Checks how user input becomes terminal bytes. TerminalInputEncoder dispatches text, keys, pastes
 * and mouse events according to the active modes, and TerminalKeyboard and TerminalMouse produce
 * xterm sequences. The coalescer, wheel accumulator and release guard thin out or correct mouse
 * events before they are sent.
 */
using Dravonor.Core;

namespace Dravonor.Tests.Core;

public class TerminalInputTests
{
    /// <summary>
    /// Drag tracking with SGR reporting is the base mode for the mouse tests below.
    /// </summary>
    static readonly TerminalInputModes Sgr = new(MouseTracking: TerminalMouseTracking.Drag, SgrMouse: true);
    static TerminalInput.Mouse Mouse(int column, int row, int button = 0, TerminalMouseAction action = TerminalMouseAction.Move) => new(column, row, button, action);

    [Fact]
    public void EncoderSendsTextKeysPastesAndMouseReportsForTheActiveModes()
    {
        var modes = new TerminalInputModes(ApplicationCursorKeys: true, BracketedPaste: true, TerminalMouseTracking.Any, SgrMouse: true);
        Assert.Equal("héllo", TerminalInputEncoder.Encode(new TerminalInput.Text("héllo"), modes));
        // 38 becomes SS3 A with application cursor keys and CSI A without them.
        Assert.Equal("\x1bOA", TerminalInputEncoder.Encode(new TerminalInput.Key(38), modes));
        Assert.Equal("\x1b[A", TerminalInputEncoder.Encode(new TerminalInput.Key(38), TerminalInputModes.Default));
        // Bracketed paste wraps the text in the 200~ and 201~ markers. Both CRLF and LF become CR,
        // with or without the markers.
        Assert.Equal("\x1b[200~a\rb\rc\x1b[201~", TerminalInputEncoder.Encode(new TerminalInput.Paste("a\r\nb\nc"), modes));
        Assert.Equal("a\rb", TerminalInputEncoder.Encode(new TerminalInput.Paste("a\nb"), TerminalInputModes.Default));
        // SGR button codes add modifier and motion bits: 2 + 16 for Control gives 18, and 1 + 32
        // for motion + 4 for Shift gives 37. Press ends in M and release in m.
        Assert.Equal("\x1b[<18;3;4M", TerminalInputEncoder.Encode(new TerminalInput.Mouse(3, 4, 2, TerminalMouseAction.Press, Control: true), modes));
        Assert.Equal("\x1b[<0;3;4m", TerminalInputEncoder.Encode(Mouse(3, 4, 0, TerminalMouseAction.Release), modes));
        Assert.Equal("\x1b[<37;5;6M", TerminalInputEncoder.Encode(Mouse(5, 6, 1) with { Shift = true }, modes));
    }

    [Fact]
    public void EncoderRefusesUnsafePastesOversizedInputAndKeysWithoutASequence()
    {
        // A paste containing the end marker, or the C1 CSI byte 0x9B, could break out of the
        // bracket, so both are refused.
        Assert.Throws<ArgumentException>(() => TerminalInputEncoder.Encode(new TerminalInput.Paste("a\x1b[201~rm"), TerminalInputModes.Default));
        Assert.Throws<ArgumentException>(() => TerminalInputEncoder.Encode(new TerminalInput.Paste("a\u009bb"), TerminalInputModes.Default));
        Assert.Throws<ArgumentException>(() => TerminalInputEncoder.Encode(new TerminalInput.Paste(new string('a', 65_525)), TerminalInputModes.Default));
        // The limit is 65,536: a 65,524-character paste plus the 12 marker characters fits
        // exactly, and one character more is refused.
        Assert.Equal(65_536, TerminalInputEncoder.GetMaximumEncodedLength(new TerminalInput.Paste(new string('a', 65_524))));
        Assert.Throws<ArgumentException>(() => TerminalInputEncoder.Encode(new TerminalInput.Text(new string('a', 65_537)), TerminalInputModes.Default));
        // 'A' as a key code has no sequence of its own, so encoding it throws.
        Assert.Throws<ArgumentException>(() => TerminalInputEncoder.Encode(new TerminalInput.Key('A'), TerminalInputModes.Default));
    }

    /// <summary>
    /// Modified keys carry xterm's parameter 1 + Shift 1 + Alt 2 + Control 4: Control+Shift gives 6
    /// and Alt gives 3. Control with Alt, and Alt with 13, have no mapping and return null.
    /// </summary>
    [Theory]
    [InlineData('C', true, false, false, "\x03")]
    [InlineData(' ', true, false, false, "\0")]
    [InlineData(189, true, false, false, "\x1f")]
    [InlineData(8, false, false, false, "\x7f")]
    [InlineData(8, true, false, false, "\b")]
    [InlineData(9, false, true, false, "\x1b[Z")]
    [InlineData(38, true, true, false, "\x1b[1;6A")]
    [InlineData(37, false, false, true, "\x1b[1;3D")]
    [InlineData(46, false, false, false, "\x1b[3~")]
    [InlineData(33, true, false, false, "\x1b[5;5~")]
    [InlineData(112, false, false, false, "\x1bOP")]
    [InlineData(112, false, true, false, "\x1b[1;2P")]
    [InlineData('A', true, false, true, null)]
    [InlineData(13, false, false, true, null)]
    public void KeyboardMapsKeysAndModifiersToXtermSequences(int key, bool control, bool shift, bool alt, string? expected) =>
        Assert.Equal(expected, TerminalKeyboard.Encode(key, control, shift, false, alt));

    [Fact]
    public void MouseReportsFollowTrackingModeAndRefuseOutOfRangeEvents()
    {
        // Under drag tracking a move with button 3 sends nothing, while a move with button 0 adds
        // the motion bit (32). Buttons tracking drops moves, and without SGR nothing is sent.
        Assert.Equal("", TerminalMouse.Encode(Mouse(1, 1, 3), Sgr));
        Assert.Equal("\x1b[<32;1;1M", TerminalMouse.Encode(Mouse(1, 1, 0), Sgr));
        Assert.Equal("", TerminalMouse.Encode(Mouse(1, 1, 0), Sgr with { MouseTracking = TerminalMouseTracking.Buttons }));
        Assert.Equal("", TerminalMouse.Encode(Mouse(1, 1, 0, TerminalMouseAction.Press), Sgr with { SgrMouse = false }));
        // Wheel code 65 passes through unchanged. Column 0 is out of range, and a press with
        // button 3 or a wheel with button 0 is refused.
        Assert.Equal("\x1b[<65;2;2M", TerminalMouse.Encode(Mouse(2, 2, 65, TerminalMouseAction.Wheel), Sgr));
        Assert.Throws<ArgumentOutOfRangeException>(() => TerminalMouse.Encode(Mouse(0, 1), Sgr));
        Assert.Throws<ArgumentException>(() => TerminalMouse.Encode(Mouse(1, 1, 3, TerminalMouseAction.Press), Sgr));
        Assert.Throws<ArgumentException>(() => TerminalMouse.Encode(Mouse(1, 1, 0, TerminalMouseAction.Wheel), Sgr));
    }

    [Fact]
    public void MotionCoalescerKeepsOnlyTheNewestMoveAndDropsRepeatsOfWhatWasSent()
    {
        var coalescer = new TerminalMouseMotionCoalescer();
        coalescer.MarkSent(Mouse(2, 2, 0, TerminalMouseAction.Press));
        // A move to the cell of the last sent press is dropped. Later moves replace the pending
        // one, so TakePending returns only (4,2), and only once.
        Assert.False(coalescer.Offer(Mouse(2, 2, 0)));
        Assert.True(coalescer.Offer(Mouse(3, 2, 0)));
        Assert.True(coalescer.Offer(Mouse(4, 2, 0)));
        Assert.Equal(Mouse(4, 2, 0), coalescer.TakePending());
        Assert.Null(coalescer.TakePending());
        // A taken move counts as sent, so repeating it is dropped, but a change of modifier counts
        // as new. Offer accepts moves only and MarkSent refuses releases.
        Assert.False(coalescer.Offer(Mouse(4, 2, 0)));
        Assert.True(coalescer.Offer(Mouse(4, 2, 0) with { Shift = true }));
        Assert.Throws<ArgumentException>(() => coalescer.Offer(Mouse(1, 1, 0, TerminalMouseAction.Press)));
        Assert.Throws<ArgumentException>(() => coalescer.MarkSent(Mouse(1, 1, 0, TerminalMouseAction.Release)));
    }

    [Fact]
    public void WheelAccumulatorKeepsPartialNotchesAndCapsLargeDeltas()
    {
        var wheel = new TerminalMouseWheelAccumulator();
        // Deltas add up in notches of 120: 60 + 60 gives 1, and 90 − 60 − 150 = −120 gives −1.
        // 1200 would be 10 notches but is capped at 8.
        Assert.Equal([0, 1, 0, 0, -1, 8, 0], new[] { 60, 60, 90, -60, -150, 1200, 0 }.Select(wheel.Consume));
    }

    [Fact]
    public void ReleaseGuardAdmitsOnlyTheHeldButtonAndReusesItsCellWhileLayoutIsStale()
    {
        var guard = new TerminalMouseReleaseGuard();
        var release = Mouse(9, 9, 0, TerminalMouseAction.Release);
        // With no press sent, a release is dropped, and so is a release of a button other than the
        // one held.
        Assert.Null(guard.Admit(release, 1, 1, true));
        guard.MarkSent(Mouse(2, 2, 0, TerminalMouseAction.Press), 1, 1);
        guard.MarkSent(Mouse(3, 2, 0), 1, 1);
        Assert.Null(guard.Admit(release with { Button = 1 }, 1, 1, true));
        Assert.Null(guard.Admit(Mouse(5, 5, 0, TerminalMouseAction.Press), 1, 1, false));
        // When the last argument is false, the release takes the last sent cell (3,2); when it is
        // true, it passes unchanged. Once the release is sent, further releases are dropped.
        Assert.Equal(release with { Column = 3, Row = 2 }, guard.Admit(release, 1, 1, false));
        Assert.Equal(release, guard.Admit(release, 1, 1, true));
        guard.MarkSent(release, 1, 1);
        Assert.Null(guard.Admit(release, 1, 1, true));

        guard.MarkSent(Mouse(2, 2, 0, TerminalMouseAction.Press), 1, 1);
        // A release whose second argument differs from the one given with the press is dropped,
        // and a negative value is out of range.
        Assert.Null(guard.Admit(release, 1, 2, true));
        Assert.Throws<ArgumentOutOfRangeException>(() => guard.Admit(release, -1, 1, true));
    }
}
