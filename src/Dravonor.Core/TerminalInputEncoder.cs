/*
 * Turns terminal input events (text, keys, pastes and mouse actions) into the strings sent to a
 * terminal, and throws for input that cannot be encoded. Encode first runs
 * GetMaximumEncodedLength, which validates the event and checks its encoded size against a 64 KiB
 * limit. Only then does it build the string using the current input modes. Keys and mouse events
 * go to TerminalKeyboard and TerminalMouse, text passes through unchanged, and pastes have their
 * line endings rewritten and may be framed.
 */
namespace Dravonor.Core;

using System;
using System.Linq;

public abstract record TerminalInput
{
    /// <summary>
    /// The private constructor limits the inputs to the nested records below, so the encoder's
    /// switches can reject any other type as unsupported.
    /// </summary>
    private TerminalInput()
    {
    }

    public sealed record Text(string Value) : TerminalInput;

    public sealed record Key(
        int VirtualKey,
        bool Control = false,
        bool Shift = false,
        bool Alt = false)
        : TerminalInput;

    public sealed record Paste(string Value) : TerminalInput;

    public sealed record Mouse(
        int Column,
        int Row,
        int Button,
        TerminalMouseAction Action,
        bool Shift = false,
        bool Alt = false,
        bool Control = false)
        : TerminalInput;
}

/// <summary>Encoder-visible snapshot of native terminal input modes.</summary>
public sealed record TerminalInputModes(
    bool ApplicationCursorKeys = false,
    bool BracketedPaste = false,
    TerminalMouseTracking MouseTracking = TerminalMouseTracking.Off,
    bool SgrMouse = false)
{
    public static TerminalInputModes Default { get; } = new();
}

/// <summary>Pure, fail-closed encoding for native terminal input events.</summary>
public static class TerminalInputEncoder
{
    public const int MaximumEncodedLength = 64 * 1024;

    private const string PasteStart = "\x1b[200~";
    private const string PasteEnd = "\x1b[201~";

    public static int GetMaximumEncodedLength(TerminalInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Each arm both validates its input and yields a length; a key is measured by its encoding
        // with application cursor keys off.
        var encoded = input switch
        {
            TerminalInput.Mouse mouse => TerminalMouse.ValidateAndReserve(mouse),
            TerminalInput.Text text => Required(text.Value).Length,
            TerminalInput.Key key => EncodeKey(key, false).Length,
            TerminalInput.Paste paste =>
                ValidatePaste(paste.Value) + PasteStart.Length + PasteEnd.Length,
            _ => throw new ArgumentException("Unsupported terminal input.", nameof(input)),
        };
        return encoded <= MaximumEncodedLength
            ? encoded
            : throw new ArgumentException(
                "Terminal input exceeds the 64 KiB encoded character limit.",
                nameof(input));
    }

    public static string Encode(TerminalInput input, TerminalInputModes modes)
    {
        ArgumentNullException.ThrowIfNull(modes);
        // Called only for its checks and the result is discarded, so invalid or oversized input
        // throws before any encoding happens.
        GetMaximumEncodedLength(input);

        return input switch
        {
            TerminalInput.Mouse mouse => TerminalMouse.Encode(mouse, modes),
            TerminalInput.Text text => text.Value,
            TerminalInput.Key key => EncodeKey(key, modes.ApplicationCursorKeys),
            TerminalInput.Paste paste => EncodePaste(
                paste.Value,
                modes.BracketedPaste),
            _ => throw new ArgumentException("Unsupported terminal input.", nameof(input)),
        };
    }

    /// <summary>
    /// A null result from the keyboard encoder becomes an exception, so this method never returns
    /// null.
    /// </summary>
    private static string EncodeKey(TerminalInput.Key key, bool applicationCursorKeys)
        => TerminalKeyboard.Encode(
            key.VirtualKey,
            key.Control,
            key.Shift,
            applicationCursorKeys,
            key.Alt)
            ?? throw new ArgumentException(
                "This key must be delivered through native text composition.",
                nameof(key));

    private static string Required(string value)
        => value ?? throw new ArgumentNullException(nameof(value));

    private static int ValidatePaste(string value)
    {
        Required(value);
        // Framing takes 12 characters, so a raw paste may hold at most 65,524. Rewriting line
        // endings never lengthens the text, so this bound also covers the encoded result.
        if (value.Length
            > MaximumEncodedLength - PasteStart.Length - PasteEnd.Length)
        {
            throw new ArgumentException(
                "Paste exceeds the terminal input limit including framing.",
                nameof(value));
        }
        // Rejecting ESC and C1 controls stops pasted text from carrying its own sequences, such as
        // the end marker, which would close the bracketed frame early.
        if (value.Any(static c => c == '\x1b' || c is >= '\u0080' and <= '\u009f'))
        {
            throw new ArgumentException(
                "Paste cannot contain escape or C1 control characters. "
                    + "Remove them before pasting.",
                nameof(value));
        }
        return value.Length;
    }

    private static string EncodePaste(string value, bool bracketed)
    {
        // "a\r\nb\nc" becomes "a\rb\rc", and a lone "\r" is kept as it is.
        var text = value.Replace("\r\n", "\n").Replace('\n', '\r');
        return bracketed ? PasteStart + text + PasteEnd : text;
    }
}
