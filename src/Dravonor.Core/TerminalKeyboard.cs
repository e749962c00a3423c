/*
 * Translates a key code and modifier flags into the escape sequence a terminal application reads,
 * and returns null for keys it does not encode. Control with a letter, and a few punctuation
 * codes, short-circuit to single control characters. Every other key goes through a switch that
 * picks a CSI, SS3 or tilde-terminated form, and a modifier parameter is added only when some
 * modifier is held.
 */
namespace Dravonor.Core;

public static class TerminalKeyboard
{
    /// <summary>
    /// Encodes non-printable keys as terminal control sequences. Printable text remains
    /// delegated to the platform text events so IME and OS layouts are not shadowed here.
    /// </summary>
    public static string? Encode(
        int key,
        bool control = false,
        bool shift = false,
        bool applicationCursorKeys = false,
        bool alt = false)
    {
        // Alt is encoded only with the navigation codes and only without control; any other Alt
        // combination yields null.
        if (alt && (control || !IsNavigationKey(key)))
        {
            return null;
        }

        // Control with a letter code gives the matching C0 control character: 'C' (67) minus 64
        // gives character 3.
        if (control && key is >= 'A' and <= 'Z') return ((char)(key - 64)).ToString();
        if (control && key == ' ') return "\0";
        if (control && key == '2') return "\0";
        if (control && key == '6') return "\u001e";
        if (control && key == 189) return "\u001f";

        // Modifier parameter is 1 plus a bitmask of shift 1, alt 2 and control 4, so shift+control
        // gives 6; a value of 1 means no modifier, and the helpers then omit the parameter.
        var modifier = 1 + (shift ? 1 : 0) + (alt ? 2 : 0) + (control ? 4 : 0);
        return key switch
        {
            8 => control ? "\b" : "\u007f",
            9 => shift ? "\u001b[Z" : "\t",
            13 => "\r",
            27 => "\u001b",
            33 => Navigation(5, ref modifier),
            34 => Navigation(6, ref modifier),
            35 => Final('F', ref modifier),
            36 => Final('H', ref modifier),
            37 => Final('D', ref modifier),
            38 => Final('A', ref modifier),
            39 => Final('C', ref modifier),
            40 => Final('B', ref modifier),
            45 => Navigation(2, ref modifier),
            46 => Navigation(3, ref modifier),
            112 => SS3('P', ref modifier),
            113 => SS3('Q', ref modifier),
            114 => SS3('R', ref modifier),
            115 => SS3('S', ref modifier),
            116 => Navigation(15, ref modifier),
            117 => Navigation(17, ref modifier),
            118 => Navigation(18, ref modifier),
            119 => Navigation(19, ref modifier),
            120 => Navigation(20, ref modifier),
            121 => Navigation(21, ref modifier),
            122 => Navigation(23, ref modifier),
            123 => Navigation(24, ref modifier),
            _ => null
        };

        // Unmodified keys use ESC [ or, in application cursor mode, ESC O; modified keys always
        // use the ESC [1;m form, so modifier 5 with 'A' gives ESC[1;5A.
        string Final(char character, ref int value)
            => value == 1 ? $"\u001b{(applicationCursorKeys ? 'O' : '[')}{character}" : $"\u001b[1;{value}{character}";
        string Navigation(int code, ref int value) => value == 1 ? $"\u001b[{code}~" : $"\u001b[{code};{value}~";
        string SS3(char character, ref int value) => value == 1 ? $"\u001bO{character}" : $"\u001b[1;{value}{character}";
    }

    /// <summary>
    /// Codes 33 through 40, plus 45 and 46, are the only keys Alt may combine with.
    /// </summary>
    private static bool IsNavigationKey(int key)
        => key is >= 33 and <= 40 or 45 or 46;
}
