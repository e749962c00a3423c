/*
 * Decides whether a code point may begin an emoji cell, and grows a cell's text one rune at a
 * time, reporting the new text and a display width of 1 or 2. TryExtend filters the incoming rune,
 * then checks the last joiner-separated component of the existing text for a flag pair, a
 * variation selector, a keycap or a skin modifier. A zero-width joiner is not appended on arrival;
 * it is signalled through nextPendingJoiner and only written when the next call passes
 * pendingJoiner with a pictograph. All property lookups are binary searches over sorted code-point
 * ranges.
 */
using System.Text;

namespace Dravonor.Core;

/// <summary>
/// Defines conservative cell-level acceptance and promotion rules for terminal emoji sequences.
/// This policy only determines whether a code point can start or extend a cell's text
/// into a sequence supported by the Unicode emoji data.
/// </summary>
public static class TerminalEmojiPolicy
{
    /// <summary>
    /// Cap on the cell text in UTF-16 units: TryExtend rejects current text longer than this, and
    /// Append stops growing past it while still reporting success.
    /// </summary>
    public const int MaximumUtf16Length = 32;

    public static bool CanStart(Rune value)
    {
        return IsRegional(value.Value) || IsKeycapBase(value.Value) ||
               Contains(TerminalEmojiData.Extended_Pictographic, value.Value) ||
               Contains(TerminalEmojiData.VariationBase, value.Value) ||
               Contains(TerminalEmojiData.Emoji_Modifier_Base, value.Value);
    }

    /// <summary>
    /// Only starters that TerminalCharacterWidth reports as one column qualify; a starter that is
    /// already two columns wide fails.
    /// </summary>
    public static bool CanPromote(Rune value) => CanStart(value) && TerminalCharacterWidth.GetWidth(value) == 1;

    public static bool TryExtend(string current, bool pendingJoiner, Rune next, out string text, out int width, out bool nextPendingJoiner)
    {
        text = current;
        width = 1;
        nextPendingJoiner = false;
        // Empty text is refused because later steps index runes[lastJoiner] and runes[0].
        if (current.Length > MaximumUtf16Length || current.Length == 0) return false;
        int value = next.Value;
        // Quick filter: with a pending joiner only a pictograph is accepted; otherwise only the
        // joiner, the keycap mark, the two variation selectors, regional indicators and skin
        // modifiers can extend a cell.
        if (pendingJoiner ? !Contains(TerminalEmojiData.Extended_Pictographic, value) : value is not 0x200D and not 0x20E3 and not 0xFE0E and not 0xFE0F && !IsRegional(value) && !Contains(TerminalEmojiData.Emoji_Modifier, value)) return false;
        var runes = current.EnumerateRunes().ToArray();
        // Width of the existing text, so an Append that lacks room reports the unchanged width.
        width = Width(runes);
        if (pendingJoiner)
        {
            if (!ValidPictographicComponent(runes) || !Contains(TerminalEmojiData.Extended_Pictographic, value)) return false;
            // The deferred joiner and the pictograph are inserted together, so stored text never
            // ends in a bare joiner.
            return Append(current, "\u200D" + next, 2, out text, ref width);
        }
        if (value == 0x200D)
        {
            if (!ValidPictographicComponent(runes)) return false;
            // Text stays unchanged; success only records that the joiner is pending.
            nextPendingJoiner = true;
            return true;
        }
        // Two regional indicators form a flag; a third indicator fails because current must be a
        // single indicator.
        if (runes.Length == 1 && IsRegional(runes[0].Value) && IsRegional(value)) return Append(current, next.ToString(), 2, out text, ref width);
        // Index just after the last joiner, or 0 when none (FindLastIndex gives -1). For [A, FE0F,
        // 200D, B]: lastJoiner 3, finalLength 1, finalBase B.
        int lastJoiner = Array.FindLastIndex(runes, rune => rune.Value == 0x200D) + 1;
        int finalLength = runes.Length - lastJoiner;
        int finalBase = runes[lastJoiner].Value;
        // A selector may follow only a bare base; FE0F asks for width 2, FE0E keeps the current
        // width.
        if (value is 0xFE0E or 0xFE0F) return finalLength == 1 && Contains(TerminalEmojiData.VariationBase, finalBase) ? Append(current, next.ToString(), value == 0xFE0F ? 2 : width, out text, ref width) : false;
        // Keycap only in text without joiners: a digit, # or * alone, or followed by FE0F, as in
        // "1" FE0F 20E3.
        if (value == 0x20E3 && lastJoiner == 0 && IsKeycapBase(finalBase) && (finalLength == 1 || (finalLength == 2 && runes[^1].Value == 0xFE0F))) return Append(current, next.ToString(), 2, out text, ref width);
        if (Contains(TerminalEmojiData.Emoji_Modifier, value) && Contains(TerminalEmojiData.Emoji_Modifier_Base, finalBase) && (finalLength == 1 || (finalLength == 2 && runes[^1].Value == 0xFE0F))) return Append(current, next.ToString(), 2, out text, ref width);
        return false;
    }

    /// <summary>
    /// When the suffix does not fit, text and width stay as they were but true is still returned,
    /// so the rune is consumed and dropped.
    /// </summary>
    static bool Append(string current, string suffix, int requestedWidth, out string text, ref int width)
    {
        text = current;
        if (current.Length + suffix.Length <= MaximumUtf16Length) { text += suffix; width = requestedWidth; }
        return true;
    }

    /// <summary>
    /// The last component must be a pictograph, optionally FE0F, then optionally a skin modifier if
    /// the base accepts one, and nothing further.
    /// </summary>
    static bool ValidPictographicComponent(Rune[] runes)
    {
        int start = Array.FindLastIndex(runes, rune => rune.Value == 0x200D) + 1;
        if (start >= runes.Length || !Contains(TerminalEmojiData.Extended_Pictographic, runes[start].Value)) return false;
        int cursor = start + 1;
        if (cursor < runes.Length && runes[cursor].Value == 0xFE0F) cursor++;
        if (cursor < runes.Length && Contains(TerminalEmojiData.Emoji_Modifier_Base, runes[start].Value) && Contains(TerminalEmojiData.Emoji_Modifier, runes[cursor].Value)) cursor++;
        return cursor == runes.Length;
    }

    static int Width(Rune[] runes)
    {
        // Any joiner, keycap mark, FE0F or modifier, or exactly two regional indicators, makes the
        // cell two wide; otherwise the first rune's width, at least 1.
        if (runes.Any(rune => rune.Value is 0x200D or 0x20E3 or 0xFE0F || Contains(TerminalEmojiData.Emoji_Modifier, rune.Value)) || (runes.Length == 2 && IsRegional(runes[0].Value) && IsRegional(runes[1].Value))) return 2;
        return Math.Max(1, TerminalCharacterWidth.GetWidth(runes[0]));
    }

    static bool IsRegional(int value) => value is >= 0x1F1E6 and <= 0x1F1FF;
    static bool IsKeycapBase(int value) => value is >= 0x30 and <= 0x39 or 0x23 or 0x2A;

    /// <summary>
    /// Ranges must be sorted ascending and non-overlapping, with inclusive bounds.
    /// </summary>
    static bool Contains((int First, int Last)[] ranges, int value)
    {
        int low = 0, high = ranges.Length - 1;
        while (low <= high)
        {
            int middle = low + (high - low) / 2;
            var range = ranges[middle];
            if (value < range.First) high = middle - 1;
            else if (value > range.Last) low = middle + 1;
            else return true;
        }
        return false;
    }
}
