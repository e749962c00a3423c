/*
 * Loads and saves the terminal defaults as one JSON string in the platform preference store. Load
 * reads each field on its own, keeping the default for a field that is missing or of the wrong
 * JSON kind, and returns plain defaults when the JSON is not an object or anything throws. With no
 * stored JSON it falls back to an older font-size key. Values loaded from JSON and values saved
 * both pass through Normalize.
 */
using System.Text.Json;
using Dravonor.Core;

namespace Dravonor.App;

public sealed record TerminalPreferences(
    int FontSize,
    string Theme,
    bool FollowOutput,
    bool LiveKeyboard)
{
    private const string StorageKey = "terminal.defaults";
    public string AnsiPalette { get; init; } = "classic";
    public int ScrollbackLines { get; init; } = TerminalScrollback.DefaultLines;

    public static TerminalPreferences Load()
    {
        // Defaults: size 14, dark theme, following output, and live keyboard on only when running
        // on Windows.
        var defaults = new TerminalPreferences(14, "dark", true, OperatingSystem.IsWindows());
        try
        {
            // Empty or whitespace content means nothing has been saved under the JSON key yet.
            var stored = Preferences.Default.Get(StorageKey, "");
            if (!string.IsNullOrWhiteSpace(stored))
            {
                using var document = JsonDocument.Parse(stored);
                var root = document.RootElement;
                // A valid JSON array or scalar counts as unusable and gives the defaults.
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return defaults;
                }
                // A number outside Int32, such as 1e10, or a quoted "16" keeps the default size of
                // 14.
                var size = root.TryGetProperty("FontSize", out var value)
                    && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsed)
                    ? parsed
                    : defaults.FontSize;
                // Any string is accepted here; Normalize later turns values other than dark, light
                // or amber into dark, so "blue" becomes "dark".
                var theme = root.TryGetProperty("Theme", out var themeValue)
                    && themeValue.ValueKind == JsonValueKind.String
                    ? themeValue.GetString()
                    : defaults.Theme;
                var follow = ReadBoolean(root, "FollowOutput", defaults.FollowOutput);
                var live = ReadBoolean(root, "LiveKeyboard", defaults.LiveKeyboard);
                var scrollback = root.TryGetProperty("ScrollbackLines", out var history) &&
                                 history.ValueKind == JsonValueKind.Number &&
                                 history.TryGetInt32(out var lines)
                    ? lines
                    : defaults.ScrollbackLines;
                // A missing or non-string palette is passed on as null for
                // TerminalAnsiPalette.Normalize to resolve.
                var palette = root.TryGetProperty("AnsiPalette", out var colors) &&
                              colors.ValueKind == JsonValueKind.String
                    ? colors.GetString()
                    : null;
                return Normalize(new TerminalPreferences(size, theme ?? defaults.Theme, follow, live)
                {
                    ScrollbackLines = scrollback,
                    AnsiPalette = TerminalAnsiPalette.Normalize(palette)
                });
            }
            // Reached only when the JSON key is empty; the older integer entry supplies the size
            // and every other field stays at its default.
            var legacy = Preferences.Default.Get("terminal.fontSize", defaults.FontSize);
            return defaults with { FontSize = TerminalDimensions.NormalizeFontSize(legacy) };
        }
        catch (Exception)
        {
            // Malformed JSON or a failing store gives the defaults instead of an exception.
            return defaults;
        }
    }

    public static void Save(TerminalPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        // Normalizing before serializing keeps only accepted values in the stored JSON.
        Preferences.Default.Set(StorageKey, JsonSerializer.Serialize(Normalize(preferences)));
    }

    /// <summary>
    /// Read, modify, write: the other stored fields survive, and Save normalizes the new size.
    /// </summary>
    public static void SaveFontSize(int size) => Save(Load() with { FontSize = size });

    private static TerminalPreferences Normalize(TerminalPreferences value)
    {
        var normalized = value with
        {
            AnsiPalette = TerminalAnsiPalette.Normalize(value.AnsiPalette),
            FontSize = TerminalDimensions.NormalizeFontSize(value.FontSize),
            ScrollbackLines = TerminalScrollback.NormalizePreference(value.ScrollbackLines),
            Theme = value.Theme is "dark" or "light" or "amber" ? value.Theme : "dark"
        };
        // Applied after the other fields so the stored flag can never enable live keyboard off
        // Windows; a stored true on another platform becomes false.
        normalized = normalized with { LiveKeyboard = OperatingSystem.IsWindows() && value.LiveKeyboard };
        return normalized;
    }

    private static bool ReadBoolean(JsonElement root, string name, bool fallback)
    {
        // Only JSON true or false literals count; a string "true" or the number 1 returns the
        // fallback.
        if (!root.TryGetProperty(name, out var value) ||
            value.ValueKind is not (JsonValueKind.False or JsonValueKind.True))
        {
            return fallback;
        }
        return value.GetBoolean();
    }
}
