/*
 * Builds a modal form for the device's default terminal preferences and saves them through
 * TerminalPreferences. Each picker maps its selected index into a parallel array of stored values
 * (sizes, themes, palettes, scrollback choices). The local Preview function reads every control
 * and redraws the sample text, the 16 ANSI swatches and the summary line. It runs once at startup
 * and again on each control change or reset. A single closing flag, set by CloseAsync or
 * OnDisappearing, stops Reset and Save from acting after the page starts to close.
 */
using System.Linq;

namespace Dravonor.App;

public sealed class TerminalSettingsPage : ContentPage
{
    /// <summary>
    /// Becomes true once closing begins and is never cleared, so the page closes at most once.
    /// </summary>
    bool closing;
    /// <summary>
    /// The window whose Stopped and Destroying events are hooked, kept so they can be unhooked
    /// later.
    /// </summary>
    Window? observedWindow;
    public TerminalSettingsPage()
    {
        Title = "Terminal settings";
        BackgroundColor = WorkspaceAppearance.Background;
        TerminalPreferences current = TerminalPreferences.Load();
        var body = new VerticalStackLayout { Spacing = 12 };
        body.Add(new Label
        {
            Text = "Defaults apply to newly opened terminals on this device. Active sessions keep their current settings. MultiExec broadcast was stopped when opening settings; arm it again when ready. These preferences are not stored in your team vault.",
            TextColor = Colors.LightSlateGray
        });
        // Ten counts up nineteen times, so the choices are 10 through 28 pt.
        int[] sizes = [.. Enumerable.Range(10, 19)];
        var font = new Picker { Title = "Text size", TextColor = Colors.White };
        foreach (int size in sizes) font.Items.Add($"{size} pt");
        // If the stored size is not in the list, IndexOf gives -1 and the picker shows no
        // selection. Preview and Save clamp -1 to 0, so such a value is treated as 10 pt.
        font.SelectedIndex = Array.IndexOf(sizes, current.FontSize);
        body.Add(new Label { Text = "Default text size", TextColor = Colors.White });
        body.Add(font);
        string[] themes = ["dark", "light", "amber"];
        var theme = new Picker { Title = "Terminal theme", TextColor = Colors.White };
        foreach (string value in new[] { "Dark", "Light", "Amber" }) theme.Items.Add(value);
        // Picker items are display names kept in the same order as the stored keys in themes, so
        // one index serves both.
        theme.SelectedIndex = Array.IndexOf(themes, current.Theme);
        body.Add(new Label { Text = "Default terminal colors", TextColor = Colors.White });
        body.Add(theme);
        body.Add(new Label
        {
            Text = "Themes change default text, background and cursor colors. ANSI colors use the palette below; extended colors and explicit RGB values stay unchanged.",
            TextColor = Colors.LightSlateGray
        });
        string[] palettes = ["classic", "tango", "solarized"];
        var palette = new Picker { Title = "ANSI palette", TextColor = Colors.White };
        foreach (string value in new[] { "Classic (existing default)", "Tango", "Solarized" })
            palette.Items.Add(value);
        palette.SelectedIndex = Array.IndexOf(palettes, current.AnsiPalette);
        body.Add(new Label { Text = "ANSI 16-color palette", TextColor = Colors.White });
        body.Add(palette);
        body.Add(new Label
        {
            Text = "Changes standard and bright ANSI colors, including indexed colors 0–15. The 256-color cube, grayscale and explicit RGB values are unchanged. This is a visual preference, not a terminal compatibility mode.",
            TextColor = Colors.LightSlateGray
        });
        // Two rows of eight equal columns hold the 16 ANSI swatches that Preview fills.
        var swatches = new Grid { ColumnSpacing = 2, RowSpacing = 2 };
        for (int column = 0; column < 8; column++)
            swatches.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        swatches.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        swatches.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        body.Add(swatches);
        var follow = new CheckBox { IsChecked = current.FollowOutput };
        body.Add(ToggleRow(follow, "Follow new output automatically"));
        // This checkbox is created on every platform so Save can always read it. It is only added
        // to the page on Windows.
        var live = new CheckBox { IsChecked = current.LiveKeyboard };
        if (OperatingSystem.IsWindows())
        {
            body.Add(ToggleRow(live, "Type directly into the terminal"));
            body.Add(new Label
            {
                Text = "Direct input sends keystrokes immediately with no visible input box. Turn this off to compose lines in a separate field.",
                TextColor = Colors.LightSlateGray
            });
        }
        else
        {
            body.Add(new Label
            {
                Text = "This platform uses compose input. Live keyboard input is currently available on Windows.",
                TextColor = Colors.LightSlateGray
            });
        }
        var historyChoices = Dravonor.Core.TerminalScrollback.Choices.ToArray();
        var history = new Picker { Title = "Retained scrollback", TextColor = Colors.White };
        // A choice of 0 gets its own label. Others use N0 grouping, so 10000 is shown as "10,000
        // lines".
        foreach (int choice in historyChoices)
            history.Items.Add(choice == 0 ? "No scrollback" : $"{choice:N0} lines");
        history.SelectedIndex = Array.IndexOf(historyChoices, current.ScrollbackLines);
        body.Add(new Label { Text = "Scrollback retained per new terminal", TextColor = Colors.White });
        body.Add(history);
        body.Add(new Label
        {
            Text = "History stays in memory and is not a log file. More lines use more memory in every open terminal. Zero keeps the current screen only; existing terminals keep their captured limit.",
            TextColor = Colors.LightSlateGray
        });
        var sample = new Label
        {
            Text = "demo@server:~$ uptime\nup 12 days · load average: 0.12, 0.08, 0.05\ndemo@server:~$ ▋",
            FontFamily = OperatingSystem.IsWindows() ? "Consolas" : "monospace",
            Padding = 16
        };
        var sampleScroll = new ScrollView { Orientation = ScrollOrientation.Both, Content = sample };
        var summary = new Label { TextColor = Colors.LightSlateGray, FontSize = 12 };
        body.Add(new Label
        {
            Text = "Appearance preview · sample text only",
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold
        });
        body.Add(sampleScroll);
        body.Add(summary);
        void Preview()
        {
            // Every index is clamped before it is used as an array index, so an unselected picker
            // (-1) falls back to the first entry instead of throwing.
            string selectedTheme = themes[Math.Clamp(theme.SelectedIndex, 0, themes.Length - 1)];
            (string foreground, string background) = selectedTheme switch
            {
                "light" => ("17212E", "F5F7FA"),
                "amber" => ("FFD166", "17120A"),
                _ => ("DBE8F4", "081321")
            };
            sample.FontSize = sizes[Math.Clamp(font.SelectedIndex, 0, sizes.Length - 1)];
            sample.TextColor = Color.FromArgb(foreground);
            sample.BackgroundColor = sampleScroll.BackgroundColor = Color.FromArgb(background);
            // The swatches are rebuilt from scratch each time, so old cells do not pile up when
            // the palette changes.
            swatches.Clear();
            string selectedPaletteName = palettes[Math.Clamp(palette.SelectedIndex, 0, palettes.Length - 1)];
            for (int index = 0; index < 16; index++)
            {
                int rgb = Dravonor.Core.TerminalAnsiPalette.Resolve(selectedPaletteName, index);
                var cell = new BoxView
                {
                    HeightRequest = 24,
                    Color = Color.FromRgb(rgb >> 16 & 255, rgb >> 8 & 255, rgb & 255)
                };
                SemanticProperties.SetDescription(cell, $"ANSI {index}: #{rgb:X6}");
                ToolTipProperties.SetText(cell, $"ANSI {index}: #{rgb:X6}");
                // Cells fill row by row: index 9 goes to column 1, row 1.
                swatches.Add(cell, index % 8, index / 8);
            }
            int selectedHistory = historyChoices[Math.Clamp(history.SelectedIndex, 0, historyChoices.Length - 1)];
            // Direct input is only reported on Windows, because on other platforms the checkbox is
            // not shown.
            summary.Text = $"New terminals: {(follow.IsChecked ? "follow output" : "manual scrolling")} · {(OperatingSystem.IsWindows() && live.IsChecked ? "direct terminal input" : "compose input")} · {selectedHistory:N0} retained lines";
        }
        palette.SelectedIndexChanged += (_, _) => Preview();
        font.SelectedIndexChanged += (_, _) => Preview();
        theme.SelectedIndexChanged += (_, _) => Preview();
        history.SelectedIndexChanged += (_, _) => Preview();
        follow.CheckedChanged += (_, _) => Preview();
        live.CheckedChanged += (_, _) => Preview();
        var reset = new Button { Text = "Reset draft to standard defaults" };
        StyleButton(reset);
        reset.Clicked += (_, _) =>
        {
            // Ignored once the page is closing, so a late click cannot change a form that is being
            // dismissed.
            if (closing) return;
            font.SelectedIndex = Array.IndexOf(sizes, 14);
            // Index 0 is "dark" in themes and "classic" in palettes, matching the first display
            // names.
            theme.SelectedIndex = 0;
            palette.SelectedIndex = 0;
            follow.IsChecked = true;
            live.IsChecked = OperatingSystem.IsWindows();
            history.SelectedIndex = Array.IndexOf(historyChoices, Dravonor.Core.TerminalScrollback.DefaultLines);
            // Preview is called directly because setting a picker to its current index may not
            // raise SelectedIndexChanged.
            Preview();
        };
        body.Add(reset);
        // Draws the initial preview from the loaded preferences before any control changes.
        Preview();
        var error = new Label { TextColor = Colors.OrangeRed };
        var save = new Button { Text = "Save defaults" };
        save.Clicked += async (_, _) =>
        {
            if (closing) return;
            try
            {
                // The indexes are clamped again here, so a picker with no selection saves its
                // first value instead of failing.
                TerminalPreferences.Save(new(
                    sizes[Math.Clamp(font.SelectedIndex, 0, sizes.Length - 1)],
                    themes[Math.Clamp(theme.SelectedIndex, 0, themes.Length - 1)],
                    follow.IsChecked,
                    live.IsChecked)
                {
                    ScrollbackLines = historyChoices[Math.Clamp(history.SelectedIndex, 0, historyChoices.Length - 1)],
                    AnsiPalette = palettes[Math.Clamp(palette.SelectedIndex, 0, palettes.Length - 1)]
                });
            }
            catch (Exception)
            {
                error.Text = "Could not save terminal settings on this device. Please try again.";
                // The page stays open after a failed save, so the draft is kept for another
                // attempt.
                return;
            }
            await CloseAsync();
        };
        var cancel = new Button { Text = "Cancel" };
        cancel.Clicked += async (_, _) => await CloseAsync();
        StyleButton(save); StyleButton(cancel);
        Content = WorkspaceEditorLayout.Create(Title, body, WorkspaceEditorLayout.Actions(cancel, save), error);
    }
    static View ToggleRow(CheckBox checkbox, string text)
    {
        var row = new Grid { ColumnSpacing = 8 };
        // An auto-width column holds the checkbox and a star column lets the label take the
        // remaining width.
        row.ColumnDefinitions = [new(GridLength.Auto), new(GridLength.Star)];
        row.Add(checkbox);
        row.Add(new Label { Text = text, TextColor = Colors.White, VerticalOptions = LayoutOptions.Center }, 1);
        return row;
    }
    static void StyleButton(Button button) => WorkspaceEditorLayout.Button(button, false);
    /// <summary>
    /// Returning true stops the default back navigation, so the page is always dismissed through
    /// CloseAsync.
    /// </summary>
    protected override bool OnBackButtonPressed() { _ = CloseAsync(); return true; }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Unhooking first keeps repeated appearances from adding WindowStopped twice.
        Unsubscribe();
        observedWindow = Window;
        if (observedWindow is not null)
        {
            observedWindow.Stopped += WindowStopped;
            observedWindow.Destroying += WindowStopped;
        }
    }
    /// <summary>
    /// Stopping or destroying the hosting window closes the settings without saving.
    /// </summary>
    async void WindowStopped(object? sender, EventArgs args) => await CloseAsync();
    void Unsubscribe()
    {
        if (observedWindow is not null)
        {
            observedWindow.Stopped -= WindowStopped;
            observedWindow.Destroying -= WindowStopped;
        }
        observedWindow = null;
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Marks the page as closed when it leaves by any route, so Reset, Save and CloseAsync
        // become no-ops.
        closing = true;
        Unsubscribe();
    }
    async Task CloseAsync()
    {
        if (closing) return;
        closing = true;
        // The page only pops itself when it is the top modal, so it never removes another page.
        // Navigation errors are swallowed, and the page stays marked as closing.
        try { if (Navigation.ModalStack.LastOrDefault() == this) await Navigation.PopModalAsync(); }
        catch { }
    }
}
