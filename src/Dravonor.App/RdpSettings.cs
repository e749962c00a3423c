/*
 * Maps a display choice index to a resolution or full screen, along with clipboard and audio
 * flags. It formats a one-line summary and, only when Remember is set, stores the choice back as a
 * preset index.
 */
using System;

namespace Dravonor.App;

internal sealed record RdpSettings(
    int Width,
    int Height,
    bool FullScreen,
    bool Clipboard,
    bool Audio,
    bool Remember = false)
{
    private static readonly (int Width, int Height)[] Sizes =
    {
        (1280, 800),
        (1600, 900),
        (1920, 1080)
    };

    /// <summary>
    /// Indices 0–2 line up with Sizes, and index 3 means full screen.
    /// </summary>
    public static readonly string[] DisplayNames =
    {
        "1280 × 800",
        "1600 × 900",
        "1920 × 1080",
        "Full screen"
    };

    public static RdpSettings Create(int display, bool clipboard, bool audio, bool remember = false)
    {
        // Out-of-range indices are clamped. Index 3 therefore keeps 1920 × 1080 as its size, and a
        // negative index gives 1280 × 800.
        var size = Sizes[Math.Clamp(display, 0, Sizes.Length - 1)];
        return new RdpSettings(size.Width, size.Height, display == 3, clipboard, audio, remember);
    }

    public string Description =>
        $"Display: {(FullScreen ? "full screen" : $"{Width} × {Height}")} · Clipboard: {(Clipboard ? "shared" : "off")} · Audio: {(Audio ? "this device" : "off")}";

    public void Save(string scope)
    {
        if (!Remember) return;
        // A width and height that are not in Sizes give preset -1.
        var preset = FullScreen ? 3 : Array.IndexOf(Sizes, (Width, Height));
        RdpPreferences.Save(scope, new Dravonor.Rdp.RdpPreferenceProfile(preset, Clipboard, Audio));
    }
}
