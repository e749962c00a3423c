/*
 * Validates mouse reports and encodes them in the SGR mouse format. ValidateAndReserve checks the
 * coordinates and the pairing of action and button, then returns a fixed upper bound on output
 * length. Encode repeats that check, returns an empty string when the active modes do not want the
 * event, and otherwise builds the report.
 */
namespace Dravonor.Core;

public static class TerminalMouse
{
    public const int MaximumCoordinate = 32_767;
    public const int MaximumEncodedLength = 40;

    public static int ValidateAndReserve(TerminalInput.Mouse input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Coordinates are 1-based cells; a value of 0, or one above 32,767, throws.
        if (input.Column is < 1 or > MaximumCoordinate || input.Row is < 1 or > MaximumCoordinate)
        {
            throw new ArgumentOutOfRangeException(
                nameof(input),
                "Mouse coordinates must be within the terminal cell range.");
        }

        // Press and release accept buttons 0–2, move also accepts 3, and wheel accepts only 64 or
        // 65; any other action fails.
        var validButton = input.Action switch
        {
            TerminalMouseAction.Press or TerminalMouseAction.Release => input.Button is >= 0 and <= 2,
            TerminalMouseAction.Move => input.Button is >= 0 and <= 3,
            TerminalMouseAction.Wheel => input.Button is 64 or 65,
            _ => false
        };
        if (!validButton) throw new ArgumentException("Unsupported mouse action or button.", nameof(input));
        return MaximumEncodedLength;
    }

    public static string Encode(TerminalInput.Mouse input, TerminalInputModes modes)
    {
        ValidateAndReserve(input);
        ArgumentNullException.ThrowIfNull(modes);
        if (!modes.SgrMouse || !Enum.IsDefined(modes.MouseTracking) || modes.MouseTracking == TerminalMouseTracking.Off)
        {
            return "";
        }
        // Buttons tracking never reports motion, and Drag tracking drops motion with button 3.
        if (input.Action == TerminalMouseAction.Move && (
            modes.MouseTracking == TerminalMouseTracking.Buttons ||
            (modes.MouseTracking == TerminalMouseTracking.Drag && input.Button == 3)))
        {
            return "";
        }

        // Modifier bits add to the button and motion adds 32, so a move with button 0 and control
        // gives 48, sent as ESC[<48;col;rowM; a release ends in 'm'. Invariant formatting keeps
        // the digits culture-independent.
        var code = input.Button + (input.Shift ? 4 : 0) + (input.Alt ? 8 : 0) + (input.Control ? 16 : 0);
        if (input.Action == TerminalMouseAction.Move) code += 32;
        var suffix = input.Action == TerminalMouseAction.Release ? 'm' : 'M';
        return FormattableString.Invariant(
            $"\u001b[<{code};{input.Column};{input.Row}{suffix}");
    }
}
