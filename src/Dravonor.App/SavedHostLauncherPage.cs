using System.Threading;
using Dravonor.Core;
using Microsoft.Maui.Controls;
#if WINDOWS
using NativeTextBox = Microsoft.UI.Xaml.Controls.TextBox;
using NativeTextCompositionEndedEventArgs = Microsoft.UI.Xaml.Controls.TextCompositionEndedEventArgs;
using NativeTextCompositionStartedEventArgs = Microsoft.UI.Xaml.Controls.TextCompositionStartedEventArgs;
#endif

namespace Dravonor.App;

/// <summary>
/// Keyboard-first transient picker that returns a saved host only on explicit selection.
/// </summary>
public sealed class SavedHostLauncherPage : ContentPage {
    SavedHostSearch? index;
    readonly CancellationToken lifetime;
    readonly Entry query = new() { Placeholder = "Name, address, username or group", MaxLength = SavedHostSearch.MaximumQueryCharacters, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false, TextColor = Colors.White };
    readonly VerticalStackLayout rows = new() { Spacing = 6 };
    readonly ScrollView resultViewport = new();
    readonly Picker protocol = new() { Title = "Protocol", TextColor = Colors.White };
    readonly Label details = new() { TextColor = Colors.White, FontSize = 13 };
    readonly Button connect = new() { Text = "Open selected host", IsEnabled = false };
    readonly Label summary = new() { TextColor = Colors.LightSlateGray };
    IReadOnlyList<SavedHostMatch> matches = [];
    int selected;
    int renderRevision;
    readonly TaskCompletionSource<Guid?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    Guid? result;
    INavigation? navigation;
    Window? observedWindow;
    bool closing, pushing, finishing, shown;
#if WINDOWS
    NativeTextBox? nativeQuery;
    bool composing;
#endif

    public SavedHostLauncherPage(SavedHostSearch index, CancellationToken lifetime) {
        this.index = index;
        this.lifetime = lifetime;
        Title = "Quick launch saved host";
        BackgroundColor = Color.FromArgb("0B1423");
        query.TextChanged += (_, _) => {
            selected = 0;
            Render();
        };
        foreach (var item in new[] { "All protocols", "SSH", "RDP" })
            protocol.Items.Add(item);
        protocol.SelectedIndex = 0;
        protocol.SelectedIndexChanged += (_, _) => {
            selected = 0;
            Render();
        };
        connect.Clicked += async (_, _) => await ChooseAsync();
        var cancel = new Button { Text = "Cancel" };
        cancel.Clicked += async (_, _) => await CloseAsync(null);

        var header = new VerticalStackLayout { Spacing = 8 };
        header.Add(new Label { Text = "Quick launch", FontSize = 24, TextColor = Colors.White });
        var filters = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        filters.Add(query);
        filters.Add(protocol, 1, 0);
        header.Add(filters);
        header.Add(new Label { Text = "Select a saved host to inspect its route, then Open. Windows: Up/Down selects, Enter opens, Escape cancels. SSH retains credential/host-key checks; RDP opens its handoff review.", TextColor = Colors.LightSlateGray });
        header.Add(summary);
        StyleButton(connect);
        StyleButton(cancel);
        var actions = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) } };
        actions.Add(connect);
        actions.Add(cancel, 1, 0);
        var browser = new Grid { ColumnSpacing = 12, RowSpacing = 10 };
        resultViewport.Content = rows;
        var detailPane = new ScrollView { Content = details, Padding = 12, BackgroundColor = Color.FromArgb("152238") };
        browser.Add(resultViewport);
        browser.Add(detailPane, 1, 0);
        bool? wideLayout = null;
        browser.SizeChanged += (_, _) => {
            // The detail pane sits beside the results at 760 units wide or more, and below them
            // otherwise. Definitions are rebuilt only when that mode changes.
            var wide = browser.Width >= 760;
            if (wideLayout == wide) return;
            wideLayout = wide;
            browser.ColumnDefinitions.Clear();
            browser.RowDefinitions.Clear();
            browser.ColumnDefinitions.Add(new(GridLength.Star));
            browser.RowDefinitions.Add(new(GridLength.Star));
            if (wide) browser.ColumnDefinitions.Add(new(GridLength.Star));
            else browser.RowDefinitions.Add(new(GridLength.Star));
            Grid.SetColumn(detailPane, wide ? 1 : 0);
            Grid.SetRow(detailPane, wide ? 0 : 1);
        };
        var layout = new Grid { Padding = 24, RowSpacing = 12, RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        layout.Add(header, 0, 0);
        layout.Add(browser, 0, 1);
        layout.Add(actions, 0, 2);
        Content = layout;
        query.HandlerChanging += (_, _) => DetachKeyboard();
        query.HandlerChanged += (_, _) => AttachKeyboard();
        Render();
    }
    void Render() {
        // Each render gets a new revision. Row handlers and scroll callbacks from earlier renders
        // compare against it and do nothing once stale. unchecked lets the counter wrap instead of
        // throwing.
        int revision = unchecked(++renderRevision);
        rows.Clear();
        details.Text = "";
        connect.IsEnabled = false;
        if (closing || lifetime.IsCancellationRequested || index is null) {
            matches = [];
            summary.Text = "";
            return;
        }

        matches = index.Find(query.Text, protocol.SelectedIndex switch { 1 => ConnectionProtocol.Ssh, 2 => ConnectionProtocol.Rdp, _ => null });
        // Keeps the selection inside the new result list. With no matches it becomes 0 and
        // matches[selected] is never read.
        selected = Math.Clamp(selected, 0, Math.Max(0, matches.Count - 1));
        summary.Text = matches.Count == 0
            ? "No saved hosts match."
            : $"Showing {matches.Count} matches (maximum {SavedHostSearch.MaximumResults}); refine your search for more specific results.";
        if (matches.Count > 0) {
            var match = matches[selected];
            connect.IsEnabled = true;
            connect.Text = match.Protocol == ConnectionProtocol.Ssh ? "Open SSH host" : "Review RDP connection";
            details.Text = $"{match.Name}\n\n{match.Protocol} · {match.Username}@{match.Address}:{match.Port}\n\nFolder\n{match.GroupPath}\n\nRoute\n{match.Route}\n\nSaved host ID\n{match.Id:D}";
        } else {
            connect.Text = "Open selected host";
            details.Text = "No matching saved host. Change the search or protocol filter.";
        }
        for (int i = 0; i < matches.Count; i++) {
            int rowIndex = i;
            var match = matches[i];
            var row = new Button { Text = $"{(selected == i ? "▶ " : "")}{match.Name} · {match.Protocol}\n{match.Address}:{match.Port}", BackgroundColor = selected == i ? Color.FromArgb("31506F") : Color.FromArgb("15283E"), TextColor = Colors.White };
            StyleButton(row);
            // Reapplied because StyleButton has just overwritten the background that was set in
            // the initializer.
            row.BackgroundColor = selected == i ? Color.FromArgb("31506F") : Color.FromArgb("15283E");
            row.FontAttributes = selected == i ? FontAttributes.Bold : FontAttributes.None;
            row.LineBreakMode = LineBreakMode.TailTruncation;
            SemanticProperties.SetDescription(row, $"Select {match.Name}, {match.Protocol}, {match.Address}:{match.Port}");
            row.Clicked += (_, _) => {
                if (closing || revision != renderRevision || lifetime.IsCancellationRequested) return;
                selected = rowIndex;
                Render();
            };
            rows.Add(row);
            // The scroll is queued so it runs after the new rows are laid out.
            // InvalidOperationException from scrolling is ignored.
            if (i == selected)
                Dispatcher.Dispatch(async () => {
                    if (!closing && revision == renderRevision && !lifetime.IsCancellationRequested)
                        try { await resultViewport.ScrollToAsync(row, ScrollToPosition.MakeVisible, false); } catch (InvalidOperationException) {}
                });
        }
    }

    static void StyleButton(Button button) {
        button.FontSize = 13;
        button.Padding = new Thickness(10, 6);
        button.MinimumHeightRequest = 36;
        button.BackgroundColor = Color.FromArgb("1E293B");
        button.TextColor = Colors.White;
    }

    Task ChooseAsync() => closing || lifetime.IsCancellationRequested || selected < 0 || selected >= matches.Count ? Task.CompletedTask : CloseAsync(matches[selected].Id);
#if WINDOWS
    void AttachKeyboard() {
        // Hooks the native TextBox only once per handler. HandlerChanging detaches it first, so a
        // new handler never gets duplicate subscriptions.
        if (nativeQuery is not null || query.Handler?.PlatformView is not NativeTextBox native) return;
        nativeQuery = native;
        nativeQuery.PreviewKeyDown += KeyDown;
        nativeQuery.TextCompositionStarted += CompositionStarted;
        nativeQuery.TextCompositionEnded += CompositionEnded;
    }

    void DetachKeyboard() {
        if (nativeQuery is not null) {
            nativeQuery.PreviewKeyDown -= KeyDown;
            nativeQuery.TextCompositionStarted -= CompositionStarted;
            nativeQuery.TextCompositionEnded -= CompositionEnded;
        }
        // A composition in progress on the old native box must not block keys on the next one.
        composing = false;
        nativeQuery = null;
    }

    void CompositionStarted(NativeTextBox sender, NativeTextCompositionStartedEventArgs args) => composing = true;
    void CompositionEnded(NativeTextBox sender, NativeTextCompositionEndedEventArgs args) => composing = false;
    async void KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args) {
        // While an IME composition is active, Enter, Escape and arrow keys belong to the input
        // method and must not open or cancel.
        if (closing || lifetime.IsCancellationRequested || composing) return;
        if (args.Key == Windows.System.VirtualKey.Escape) { args.Handled = true; await CloseAsync(null); }
        else if (args.Key == Windows.System.VirtualKey.Enter) { args.Handled = true; await ChooseAsync(); }
        else if (args.Key is Windows.System.VirtualKey.Up or Windows.System.VirtualKey.Down) {
            args.Handled = true;
            // Up at the first row and Down at the last row stay put. For example, with 3 matches,
            // Down from 2 stays at 2.
            selected = Math.Clamp(selected + (args.Key == Windows.System.VirtualKey.Up ? -1 : 1), 0, Math.Max(0, matches.Count - 1));
            Render();
        }
    }
#else
    // Off Windows the query box has no native key hooks: no Up/Down/Enter/Escape shortcuts.
    void AttachKeyboard() { }
    void DetachKeyboard() { }
#endif

    /// <summary>
    /// Disables input and drops the index, so any late event renders an empty list instead of
    /// querying.
    /// </summary>
    void Clear() {
        index = null;
        matches = [];
        rows.Clear();
        details.Text = "";
        connect.IsEnabled = false;
        protocol.IsEnabled = false;
        summary.Text = "";
        query.Text = "";
        query.IsEnabled = false;
        DetachKeyboard();
    }
    /// <summary>
    /// The first call fixes the result; later calls (for example Escape after Enter) cannot
    /// overwrite it. Cancellation still forces null.
    /// </summary>
    async Task CloseAsync(Guid? value) {
        if (!closing) { closing = true; result = value; }
        if (lifetime.IsCancellationRequested) result = null;
        Clear();
        // While PushModalAsync is pending, popping would target a page not yet on the stack, so
        // finishing is deferred to ShowAsync.
        if (!pushing) await FinishCloseAsync();
    }
    /// <summary>
    /// The finishing flag stops reentry and tells OnDisappearing, which fires during the pop, not
    /// to complete with null first.
    /// </summary>
    async Task FinishCloseAsync() {
        if (finishing) return;
        finishing = true;
        // Pops only when this page is the top modal, so it never removes another page. A failed
        // pop turns the outcome into a cancel.
        try { if (navigation?.ModalStack.LastOrDefault() == this) await navigation.PopModalAsync(); } catch (Exception) { result = null; }
        finally { finishing = false; completion.TrySetResult(lifetime.IsCancellationRequested ? null : result); result = null; }
    }
    /// <summary>
    /// Consumes the back button so that closing always goes through CloseAsync and resolves the
    /// task.
    /// </summary>
    protected override bool OnBackButtonPressed() { _ = CloseAsync(null); return true; }
    protected override void OnAppearing() {
        base.OnAppearing();
        // OnAppearing can run more than once. Dropping the old window subscriptions first prevents
        // double handlers.
        Unsubscribe();
        observedWindow = Window;
        if (observedWindow is not null) {
            observedWindow.Stopped += WindowStopped;
            observedWindow.Destroying += WindowStopped;
        }
        AttachKeyboard();
        // Focus is deferred until the page is shown. A close requested in the meantime takes
        // priority over focusing.
        Dispatcher.Dispatch(async () => {
            if (closing || lifetime.IsCancellationRequested) await CloseAsync(null);
            else query.Focus();
        });
    }
    /// <summary>
    /// If the window stops or is destroyed, the pick is dropped even when a host was already
    /// chosen.
    /// </summary>
    async void WindowStopped(object? sender, EventArgs args) {
        result = null;
        await CloseAsync(null);
    }
    void Unsubscribe() {
        if (observedWindow is not null) {
            observedWindow.Stopped -= WindowStopped;
            observedWindow.Destroying -= WindowStopped;
        }
        observedWindow = null;
    }
    /// <summary>
    /// Covers closes that bypass CloseAsync, such as the system dismissing the modal. When no pop
    /// is in progress, the result is null.
    /// </summary>
    protected override void OnDisappearing() {
        base.OnDisappearing();
        closing = true;
        Unsubscribe();
        Clear();
        if (!finishing) {
            result = null;
            completion.TrySetResult(null);
        }
    }
    /// <summary>
    /// Shows the picker as a modal and resolves to the chosen id, or null on cancel, close, window
    /// stop or lifetime cancellation. A page can be shown only once; a second call throws. If
    /// lifetime is already cancelled, returns null without pushing.
    /// </summary>
    public async Task<Guid?> ShowAsync(INavigation owner) {
        if (shown) throw new InvalidOperationException("This launcher was already shown.");
        shown = true;
        if (lifetime.IsCancellationRequested) { Clear(); return null; }
        navigation = owner;
        pushing = true;
        // Cancellation can fire on any thread, so the close is marshalled to the dispatcher before
        // touching controls or navigation.
        var registration = lifetime.Register(() => Dispatcher.Dispatch(async () => { result = null; await CloseAsync(null); }));
        try {
            await owner.PushModalAsync(this);
            pushing = false;
            // A close requested while the push was in flight only cleared state, because pushing
            // was set; it is finished here, after the page is actually on the modal stack.
            if (closing || lifetime.IsCancellationRequested) await CloseAsync(null);
            return await completion.Task;
        } finally {
            pushing = false;
            closing = true;
            result = null;
            Clear();
            Unsubscribe();
            registration.Dispose();
        }
    }
}
