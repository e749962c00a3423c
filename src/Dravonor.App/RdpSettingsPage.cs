/*
 * A modal page where the user picks display size, clipboard and audio options for a Remote Desktop
 * connection, and whether to remember them, then hands the choice back as a task result. ShowAsync
 * pushes the page and awaits a completion source. FinishCloseAsync pops the page and completes
 * that source, or OnDisappearing completes it with null. The closing, pushing and finishing flags
 * coordinate close requests that arrive during the push or the pop. Cancel, the back button,
 * cancellation and the window stopping or being destroyed all resolve to null.
 */
using Dravonor.Rdp;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Dravonor.App;

internal sealed class RdpSettingsPage : ContentPage
{
    /// <summary>
    /// Continuations of the await in ShowAsync do not run inline inside TrySetResult calls made
    /// from page events.
    /// </summary>
    private readonly TaskCompletionSource<RdpSettings?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set by the first close request; later requests cannot replace the stored result.
    /// </summary>
    private bool closing;
    /// <summary>
    /// True while PushModalAsync runs; closes requested then are only recorded, and ShowAsync
    /// finishes them once the push returns.
    /// </summary>
    private bool pushing;
    private bool shown;
    /// <summary>
    /// Also read by OnDisappearing, so the disappearance caused by our own pop does not overwrite
    /// the result with null.
    /// </summary>
    private bool finishing;
    private CancellationToken lifetime;
    private RdpSettings? result;
    private INavigation? navigation;
    private Window? observedWindow;

    public RdpSettingsPage(string scope, string hostName)
    {
        Title = "Windows Remote Desktop settings";
        BackgroundColor = WorkspaceAppearance.Background;
        var profile = RdpPreferences.Load(scope);
        // Starts off on every open, whatever the saved profile holds.
        var remember = new Switch { IsToggled = false };
        var display = new Picker
        {
            Title = "Display",
            TextColor = Colors.White,
            ItemsSource = RdpSettings.DisplayNames,
            SelectedIndex = profile.Display
        };
        var clipboard = new Switch { IsToggled = profile.Clipboard };
        var audio = new Switch { IsToggled = profile.Audio };
        var summary = new Label { TextColor = Colors.White, FontAttributes = FontAttributes.Bold };
        var clipboardSummary = new Label { TextColor = Colors.LightSlateGray };
        void Refresh()
        {
            var settings = RdpSettings.Create(display.SelectedIndex, clipboard.IsToggled, audio.IsToggled, false);
            summary.Text = settings.Description;
            clipboardSummary.Text = clipboard.IsToggled
                ? "Clipboard sharing is enabled: clipboard contents can be exposed to the remote session."
                : "Clipboard sharing is off. You can enable it for the next connection here.";
        }
        display.SelectedIndexChanged += (_, _) => Refresh();
        clipboard.Toggled += (_, _) => Refresh();
        audio.Toggled += (_, _) => Refresh();
        Refresh();
        var connect = new Button { Text = "Review connection" };
        var reset = new Button { Text = "Reset draft to defaults" };
        // Changes only the on-screen draft; the Remember switch and saved preferences are left
        // alone.
        reset.Clicked += (_, _) =>
        {
            display.SelectedIndex = 0;
            clipboard.IsToggled = false;
            audio.IsToggled = false;
            Refresh();
        };
        var cancel = new Button { Text = "Cancel" };
        connect.Clicked += async (_, _) => await CloseAsync(RdpSettings.Create(display.SelectedIndex, clipboard.IsToggled, audio.IsToggled, remember.IsToggled));
        cancel.Clicked += async (_, _) => await CloseAsync(null);
        foreach (var button in new[] { connect, cancel, reset })
            WorkspaceEditorLayout.Button(button, false);
        var fields = new VerticalStackLayout { Spacing = 12 };
        fields.Add(new Label { Text = $"Host: {hostName}", TextColor = Colors.White });
        fields.Add(new Label { Text = "Opens the external Windows client. You will review the destination before launching; Windows asks for credentials separately.", TextColor = Colors.LightSlateGray });
        fields.Add(new Label { Text = "Display size", TextColor = Colors.White });
        fields.Add(display);
        fields.Add(ToggleRow(clipboard, "Share clipboard with the remote session"));
        fields.Add(clipboardSummary);
        fields.Add(ToggleRow(audio, "Play remote audio on this device"));
        fields.Add(new Label { Text = "Connection settings", TextColor = Colors.White, FontAttributes = FontAttributes.Bold });
        fields.Add(summary);
        fields.Add(new Label { Text = "Drives, printers, microphone and other devices remain disabled. The vault password is not copied to the external client; certificate verification remains enabled.", TextColor = Colors.LightSlateGray });
        fields.Add(reset);
        fields.Add(ToggleRow(remember, "Remember these settings for this host on this device"));
        fields.Add(new Label
        {
            Text = "Saved choices are scoped to this server, vault and host. Changes and Reset affect only this draft unless Remember is selected and you approve the connection. Cancel leaves saved settings unchanged.",
            TextColor = Colors.LightSlateGray,
            FontSize = 12
        });
        Content = WorkspaceEditorLayout.Create("Remote Desktop", fields, WorkspaceEditorLayout.Actions(cancel, connect), null);
    }

    private static View ToggleRow(Switch toggle, string text)
    {
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions = new ColumnDefinitionCollection { new(GridLength.Star), new(GridLength.Auto) };
        row.Add(new Label { Text = text, TextColor = Colors.White, VerticalOptions = LayoutOptions.Center });
        row.Add(toggle, 1, 0);
        return row;
    }

    /// <summary>
    /// Trace: Review tapped while the push is still running sets closing and stores the settings
    /// but does not finish. ShowAsync then calls CloseAsync(null). Because closing is already set,
    /// the stored settings survive, and the page closes with them. Cancellation always forces null.
    /// </summary>
    private async Task CloseAsync(RdpSettings? settings)
    {
        if (!closing)
        {
            closing = true;
            result = settings;
        }
        if (lifetime.IsCancellationRequested)
            result = null;
        if (!pushing)
            await FinishCloseAsync();
    }

    private async Task FinishCloseAsync()
    {
        // Guards against re-entry while a pop is awaited.
        if (finishing)
            return;
        finishing = true;
        try
        {
            // Pops only when this page is the top modal, so a page already removed by other code
            // is not popped again.
            if (navigation?.ModalStack.LastOrDefault() == this)
                await navigation.PopModalAsync();
        }
        catch
        {
            // A failed pop discards the choice, so the caller receives null.
            result = null;
        }
        finally
        {
            finishing = false;
            // TrySetResult has no effect if OnDisappearing already completed the task.
            completion.TrySetResult(lifetime.IsCancellationRequested ? null : result);
            result = null;
        }
    }

    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync(null);
        // Returning true suppresses the default back navigation so closing goes through the same
        // path as Cancel.
        return true;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Subscribes again on each appearance, because the page's Window may differ between
        // appearances.
        Unsubscribe();
        observedWindow = Window;
        if (observedWindow is not null)
        {
            observedWindow.Stopped += WindowStopped;
            observedWindow.Destroying += WindowStopped;
        }
        // Covers a close or cancellation that happened before the page appeared. The null close
        // keeps any result already stored by the first request.
        if (closing || lifetime.IsCancellationRequested)
            Dispatcher.Dispatch(async () => await CloseAsync(null));
    }

    /// <summary>
    /// Clears any stored choice first, so a stopped or destroyed window never yields settings.
    /// </summary>
    private async void WindowStopped(object? sender, EventArgs args)
    {
        result = null;
        await CloseAsync(null);
    }

    private void Unsubscribe()
    {
        if (observedWindow is not null)
        {
            observedWindow.Stopped -= WindowStopped;
            observedWindow.Destroying -= WindowStopped;
        }
        observedWindow = null;
    }

    /// <summary>
    /// Handles removal that does not come through FinishCloseAsync, for example a pop by other
    /// code. The task completes with null, and closing blocks later requests from storing settings.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Unsubscribe();
        closing = true;
        if (!finishing)
        {
            result = null;
            completion.TrySetResult(null);
        }
    }

    /// <summary>
    /// Single use: a second call throws. A token already cancelled throws before anything is
    /// pushed.
    /// </summary>
    public async Task<RdpSettings?> ShowAsync(INavigation owner, CancellationToken cancellationToken)
    {
        if (shown)
            throw new InvalidOperationException("These RDP settings have already been shown.");
        shown = true;
        lifetime = cancellationToken;
        lifetime.ThrowIfCancellationRequested();
        navigation = owner;
        pushing = true;
        // The cancellation callback can run on any thread, so the close is dispatched to the
        // page's dispatcher. The registration is disposed when the method exits.
        using var registration = lifetime.Register(() => Dispatcher.Dispatch(async () =>
        {
            result = null;
            await CloseAsync(null);
        }));
        try
        {
            await owner.PushModalAsync(this);
            pushing = false;
            if (closing || lifetime.IsCancellationRequested)
                await CloseAsync(null);
            return await completion.Task;
        }
        finally
        {
            // Resets the state on every exit, including exceptions from the push, so late events
            // cannot leave a result or window handlers behind.
            pushing = false;
            closing = true;
            result = null;
            Unsubscribe();
        }
    }
}
