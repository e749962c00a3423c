/*
 * Shows a read-only snapshot of terminal output, taken from a capture delegate, in a modal page
 * with literal-text search, match stepping, clipboard copy and saving to a local file. ShowAsync
 * refreshes the snapshot, pushes the page and waits on a completion source, which FinishCloseAsync
 * or OnDisappearing sets. Refresh replaces the snapshot and calls Search, which rebuilds the
 * results and calls ShowMatch to update the buttons, status text and editor selection. The back
 * button, Back to terminal, lifetime cancellation and the window stopping or being destroyed all
 * run CloseAsync. Every close path sets closing, drops the capture delegate and clears the
 * snapshot. A revision counter and a cancellation source tie each save to the snapshot that was
 * shown when it started.
 */
namespace Dravonor.App;

public sealed class TerminalOutputPage : ContentPage
{
    /// <summary>
    /// Set to null on every close path, so Refresh cannot capture again once the page is closing.
    /// </summary>
    private Func<string>? capture;
    private readonly CancellationToken lifetime;
    /// <summary>
    /// RunContinuationsAsynchronously keeps ShowAsync's continuation from running inline inside the
    /// TrySetResult calls in FinishCloseAsync or OnDisappearing.
    /// </summary>
    private readonly TaskCompletionSource<object?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Entry query = new()
    {
        Placeholder = "Find literal text",
        MaxLength = Dravonor.Core.TerminalOutputSearch.MaximumQueryCharacters,
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false
    };
    private readonly CheckBox matchCase = new();
    private readonly Label resultStatus = new() { TextColor = Colors.LightSlateGray };
    private readonly Label preview = new() { TextColor = Colors.White, MaxLines = 3, LineBreakMode = LineBreakMode.TailTruncation };
    private readonly Editor snapshotEditor = new()
    {
        IsReadOnly = true,
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false,
        AutoSize = EditorAutoSizeOption.Disabled,
        FontSize = 14,
        FontFamily = DeviceInfo.Platform == DevicePlatform.WinUI ? "Consolas" :
            DeviceInfo.Platform == DevicePlatform.Android ? "monospace" : "Menlo",
        TextColor = Colors.White,
        BackgroundColor = Color.FromArgb("081321")
    };
    private readonly Button previous = new() { Text = "Previous", IsEnabled = false };
    private readonly Button next = new() { Text = "Next", IsEnabled = false };
    private readonly Button copyMatch = new() { Text = "Copy match", IsEnabled = false };
    private readonly Button copyLine = new() { Text = "Copy line", IsEnabled = false };
    private readonly Button copyAll = new() { Text = "Copy snapshot", IsEnabled = false };
    private readonly Button saveSnapshot = new() { Text = "Save snapshot…", IsEnabled = false };
    /// <summary>
    /// Non-null only while a save is running. It blocks a second save and lets Refresh and
    /// ClearSnapshot cancel the current one.
    /// </summary>
    private CancellationTokenSource? exportStop;
    /// <summary>
    /// Incremented whenever the snapshot is replaced or cleared. A running save compares it with
    /// the value it recorded at start and stops if they differ.
    /// </summary>
    private long snapshotRevision;
    private Dravonor.Core.TerminalOutputSearchResult results = Dravonor.Core.TerminalOutputSearch.Find("", "");
    private string snapshot = "";
    /// <summary>
    /// -1 means no match is selected. Search sets it to 0 whenever at least one match exists.
    /// </summary>
    private int selectedMatch = -1;
    private INavigation? modalNavigation;
    private Window? observedWindow;
    private bool shown;
    /// <summary>
    /// True only while PushModalAsync is pending. During that time CloseAsync clears state but
    /// leaves the pop to ShowAsync.
    /// </summary>
    private bool pushing;
    private bool closing;
    /// <summary>
    /// Guards FinishCloseAsync against reentry, and tells OnDisappearing that the pop came from
    /// this page itself.
    /// </summary>
    private bool finishing;

    public TerminalOutputPage(string hostName, Func<string> capture, CancellationToken lifetime)
    {
        // A null delegate is rejected here; afterwards the field becomes null only when the page
        // closes.
        this.capture = capture ?? throw new ArgumentNullException(nameof(capture));
        this.lifetime = lifetime;
        Title = "Output · " + hostName;
        BackgroundColor = Color.FromArgb("0B1423");
        var title = new Label { Text = Title, TextColor = Colors.White, FontSize = 22, FontAttributes = FontAttributes.Bold };
        var notice = new Label
        {
            Text = "Read-only captured output. Refresh to capture newer output; searching and copying do not send commands. Copied text remains in your system clipboard.",
            TextColor = Colors.LightSlateGray
        };
        var caseRow = new HorizontalStackLayout { Spacing = 4 };
        caseRow.Add(matchCase);
        caseRow.Add(new Label { Text = "Match case", TextColor = Colors.White, VerticalOptions = LayoutOptions.Center });
        var searchGrid = new Grid { ColumnSpacing = 8 };
        searchGrid.ColumnDefinitions = new ColumnDefinitionCollection
        {
            new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(GridLength.Auto)
        };
        searchGrid.Add(query, 0, 0);
        searchGrid.Add(caseRow, 1, 0);
        query.TextColor = Colors.White;
        var actionRow = new HorizontalStackLayout { Spacing = 6 };
        var refresh = new Button { Text = "Refresh snapshot" };
        var back = new Button { Text = "Back to terminal" };
        foreach (var button in new[] { previous, next, copyMatch, copyLine, copyAll, refresh })
            actionRow.Add(button);
        actionRow.Add(saveSnapshot);
        saveSnapshot.Clicked += async (_, _) => await SaveSnapshotAsync();
        foreach (var button in new[] { previous, next, copyMatch, copyLine, copyAll, refresh, back, saveSnapshot })
        {
            button.FontSize = 13;
            button.Padding = new Thickness(10, 5);
            button.MinimumHeightRequest = 34;
            button.BackgroundColor = Color.FromArgb("1E293B");
            button.TextColor = Colors.White;
        }

        // Pressing Enter in the query field moves to the next match, wrapping around.
        query.Completed += (_, _) => SelectMatch(1);
        // Any change to the query or the case option runs the search again and resets the
        // selection to the first match.
        query.TextChanged += (_, _) => Search();
        matchCase.CheckedChanged += (_, _) => Search();
        previous.Clicked += (_, _) => SelectMatch(-1);
        next.Clicked += (_, _) => SelectMatch(1);
        copyMatch.Clicked += async (_, _) =>
        {
            var match = CurrentMatch();
            // Copies the snapshot's own text at the match range, so the copy keeps the snapshot's
            // casing even when the search ignores case.
            await CopyAsync(match is null ? "" : snapshot.Substring(match.Start, match.Length));
        };
        copyLine.Clicked += async (_, _) => await CopyAsync(CurrentMatch()?.LineText ?? "");
        copyAll.Clicked += async (_, _) => await CopyAsync(snapshot);
        refresh.Clicked += (_, _) => Refresh();
        back.Clicked += async (_, _) => await CloseAsync();

        var layout = new VerticalStackLayout { Spacing = 8 };
        layout.Add(title);
        layout.Add(notice);
        layout.Add(searchGrid);
        layout.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = actionRow });
        layout.Add(resultStatus);
        layout.Add(preview);
        var grid = new Grid
        {
            Padding = 16,
            RowSpacing = 10,
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        grid.Add(layout, 0, 0);
        grid.Add(snapshotEditor, 0, 1);
        grid.Add(back, 0, 2);
        Content = grid;
    }

    private void Refresh()
    {
        // Does nothing after closing starts, after lifetime cancellation, or once the capture
        // delegate has been dropped.
        if (closing || lifetime.IsCancellationRequested || capture is null) return;
        // The revision is bumped and any running save is cancelled before capturing, so a save in
        // progress sees the change even if the capture then fails.
        snapshotRevision++;
        exportStop?.Cancel();
        try
        {
            var captured = capture();
            // An oversized capture is treated like a failed one: the catch clears everything
            // rather than showing partial text.
            if (captured.Length > Dravonor.Core.TerminalOutputSearch.MaximumSnapshotCharacters)
                throw new ArgumentException("Snapshot exceeds the inspector limit.");
            snapshot = captured;
            snapshotEditor.Text = snapshot;
            copyAll.IsEnabled = snapshot.Length > 0;
            // Stays disabled while a cancelled save is still unwinding. That save's finally block
            // enables it again.
            saveSnapshot.IsEnabled = snapshot.Length > 0 && exportStop is null;
            Search();
        }
        catch (Exception)
        {
            ClearSnapshot();
            resultStatus.Text = "Output could not be captured. Close this view and try again.";
        }
    }

    private void Search()
    {
        if (closing || lifetime.IsCancellationRequested) return;
        try
        {
            // An ArgumentException from Find resets to empty results and reports the query length
            // limit.
            results = Dravonor.Core.TerminalOutputSearch.Find(snapshot, query.Text ?? "", matchCase.IsChecked);
            selectedMatch = results.Matches.Count == 0 ? -1 : 0;
            ShowMatch();
        }
        catch (ArgumentException)
        {
            results = Dravonor.Core.TerminalOutputSearch.Find("", "");
            selectedMatch = -1;
            ShowMatch();
            resultStatus.Text = $"Search is limited to {Dravonor.Core.TerminalOutputSearch.MaximumQueryCharacters} characters.";
        }
    }

    private Dravonor.Core.TerminalOutputMatch? CurrentMatch() =>
        selectedMatch >= 0 && selectedMatch < results.Matches.Count ? results.Matches[selectedMatch] : null;

    private void SelectMatch(int offset)
    {
        if (closing || lifetime.IsCancellationRequested || results.Matches.Count == 0) return;
        // Wraps in both directions. With 3 matches, stepping -1 from index 0 gives (0-1+3)%3 = 2,
        // and stepping +1 from index 2 gives (2+1+3)%3 = 0.
        selectedMatch = (selectedMatch + offset + results.Matches.Count) % results.Matches.Count;
        ShowMatch();
    }

    private void ShowMatch()
    {
        var match = CurrentMatch();
        // Previous and Next are only enabled when there are at least two matches to step between.
        previous.IsEnabled = next.IsEnabled = results.Matches.Count > 1;
        copyMatch.IsEnabled = copyLine.IsEnabled = match is not null;
        if (match is null)
        {
            resultStatus.Text = string.IsNullOrEmpty(query.Text)
                ? $"Captured {snapshot.Length:N0} characters. Enter text to search."
                : "No matches in this snapshot.";
            preview.Text = "";
            snapshotEditor.SelectionLength = 0;
            return;
        }
        resultStatus.Text = $"Match {selectedMatch + 1} of {results.Matches.Count}" +
            $"{(results.Truncated ? "+ (first 1,000 shown)" : "")} · line {match.LineNumber}";
        // Lines longer than 1,000 characters are cut and end in an ellipsis; the label also stops
        // at three lines.
        preview.Text = $"Line {match.LineNumber}: {(match.LineText.Length <= 1000 ? match.LineText : match.LineText[..1000] + "…")}";
        // The cursor is placed first, then the selection length is set, so the editor highlights
        // exactly the match range.
        snapshotEditor.CursorPosition = match.Start;
        snapshotEditor.SelectionLength = match.Length;
    }

    private async Task CopyAsync(string text)
    {
        // Empty text is ignored, which covers the copy buttons when no match is selected.
        if (closing || lifetime.IsCancellationRequested || text.Length == 0) return;
        try
        {
            await Clipboard.Default.SetTextAsync(text);
            // Checked again after the await because the page may have closed while the clipboard
            // call was running.
            if (!closing && !lifetime.IsCancellationRequested)
                resultStatus.Text = "Copied to the system clipboard.";
        }
        catch (Exception)
        {
            if (!closing && !lifetime.IsCancellationRequested) resultStatus.Text = "Clipboard copy failed.";
        }
    }

    private async Task SaveSnapshotAsync()
    {
        // Only one save runs at a time, and an empty snapshot is never offered for saving.
        if (closing || lifetime.IsCancellationRequested || exportStop is not null || snapshot.Length == 0)
            return;
        // The text and revision are recorded at start, so the file gets the snapshot shown at
        // confirmation even if the page refreshes later.
        var captured = snapshot;
        var revision = snapshotRevision;
        // Linked to the page lifetime, so ending the lifetime also cancels the save.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        exportStop = stop;
        saveSnapshot.IsEnabled = false;
        try
        {
            if (!await DisplayAlertAsync(
                "Save unencrypted terminal output?",
                $"Save the displayed snapshot ({captured.Length:N0} characters) as UTF-8 " +
                "text? Output can contain passwords, tokens and other secrets. " +
                "Protect the file before sharing." +
                "\n\nThis contains retained rendered text only, not a complete session history or a command audit. " +
                "An existing destination is replaced; interruption may leave a partial file.",
                "Choose file", "Cancel")) return;
            // Throws cancellation when the token is cancelled, the page is closing, or the
            // snapshot has been refreshed or cleared since the save began. It is also passed to
            // the destination picker.
            void CheckCurrent()
            {
                stop.Token.ThrowIfCancellationRequested();
                if (closing || revision != snapshotRevision)
                    throw new OperationCanceledException(stop.Token);
            }
            CheckCurrent();
            await using var destination = await LocalTransferFile.PickDestinationAsync(
                "dravonor-terminal-output.txt", stop.Token, CheckCurrent);
            CheckCurrent();
            // When the picker returns null, the save ends quietly with no file written and no
            // status message.
            if (destination is not null)
            {
                await Dravonor.Core.TerminalTranscript.WriteAsync(captured, destination, stop.Token);
                CheckCurrent();
                resultStatus.Text = "Saved the displayed snapshot as unencrypted UTF-8 text.";
            }
        }
        catch (OperationCanceledException)
        {
            if (!closing && !lifetime.IsCancellationRequested)
                resultStatus.Text = "Export canceled or snapshot changed. Any attempted local file may be partial.";
        }
        catch (Exception)
        {
            if (!closing && !lifetime.IsCancellationRequested)
                resultStatus.Text = "Could not save output. Inspect the selected destination for a partial file before retrying.";
        }
        finally
        {
            // The field is cleared only if it still holds this save's source, then the button is
            // re-enabled if the page is open and has text.
            if (ReferenceEquals(exportStop, stop)) exportStop = null;
            if (!closing && !lifetime.IsCancellationRequested)
                saveSnapshot.IsEnabled = snapshot.Length > 0;
        }
    }

    private void ClearSnapshot()
    {
        // The revision is bumped and any running save is cancelled before the text is dropped, so
        // no save outlives the snapshot it came from.
        snapshotRevision++;
        exportStop?.Cancel();
        saveSnapshot.IsEnabled = false;
        snapshot = "";
        results = Dravonor.Core.TerminalOutputSearch.Find("", "");
        selectedMatch = -1;
        snapshotEditor.Text = "";
        preview.Text = "";
        previous.IsEnabled = next.IsEnabled = copyMatch.IsEnabled = copyLine.IsEnabled = copyAll.IsEnabled = false;
    }

    /// <summary>
    /// Close the captured snapshot when the owner is disposed. This can
    /// complete before the modal close animation finishes.
    /// </summary>
    public async Task ShowAsync(INavigation navigation)
    {
        // Each page can be shown only once; a second call throws.
        if (shown) throw new InvalidOperationException("This output inspector has already been shown.");
        shown = true;
        // When the lifetime has already ended, the page is never pushed. With no navigation
        // stored, FinishCloseAsync skips the pop and just completes.
        if (lifetime.IsCancellationRequested)
        {
            await CloseAsync();
            return;
        }
        modalNavigation = navigation;
        // The snapshot is captured before pushing, so the page opens with content already loaded.
        Refresh();
        pushing = true;
        // Covers cancellation where no window gets OnAppearing/OnDisappearing.
        using var registration = lifetime.Register(() =>
            Dispatcher.Dispatch(async () => await CloseAsync()));
        try
        {
            await navigation.PushModalAsync(this);
            pushing = false;
            // Handles any close request that arrived while the push was pending, since CloseAsync
            // skipped the pop during that time.
            if (closing || lifetime.IsCancellationRequested) await CloseAsync();
            await completion.Task;
        }
        finally
        {
            // Runs on every exit, including a failed push, and leaves the page cleared and
            // unusable.
            pushing = false;
            closing = true;
            capture = null;
            ClearSnapshot();
            query.Text = "";
            resultStatus.Text = "";
        }
    }

    private async Task CloseAsync()
    {
        closing = true;
        capture = null;
        ClearSnapshot();
        query.Text = "";
        resultStatus.Text = "";
        // While a push is pending, FinishCloseAsync is left to ShowAsync, which calls CloseAsync
        // again once the push returns.
        if (!pushing) await FinishCloseAsync();
    }

    private async Task FinishCloseAsync()
    {
        // A second call while a pop is in progress returns immediately.
        if (finishing) return;
        finishing = true;
        try
        {
            // Pops only when this page is on top of the modal stack, so no other modal page is
            // removed.
            if (modalNavigation?.ModalStack.LastOrDefault() == this)
                await modalNavigation.PopModalAsync();
        }
        catch (Exception)
        {
        }
        finally
        {
            finishing = false;
            // TrySetResult lets several close paths complete the page without throwing.
            completion.TrySetResult(null);
        }
    }

    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync();
        // Returning true handles the system back gesture here; CloseAsync performs the close and
        // its task is not awaited.
        return true;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Unsubscribes from the previous window before subscribing to the current one, so the
        // handlers are never attached twice.
        if (observedWindow is not null)
        {
            observedWindow.Stopped -= WindowStopped;
            observedWindow.Destroying -= WindowStopped;
        }
        observedWindow = Window;
        if (observedWindow is not null)
        {
            observedWindow.Stopped += WindowStopped;
            observedWindow.Destroying += WindowStopped;
        }
        // A close requested before the page appeared is carried out once it is visible.
        if (closing || lifetime.IsCancellationRequested)
            Dispatcher.Dispatch(async () => await CloseAsync());
    }

    /// <summary>
    /// Used for both the Stopped and Destroying events of the observed window.
    /// </summary>
    private async void WindowStopped(object? sender, EventArgs args) =>
        await CloseAsync();

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        if (observedWindow is not null)
        {
            observedWindow.Stopped -= WindowStopped;
            observedWindow.Destroying -= WindowStopped;
        }
        observedWindow = null;
        closing = true;
        capture = null;
        ClearSnapshot();
        query.Text = "";
        resultStatus.Text = "";
        // When the disappearance does not come from this page's own pop, completing here ends
        // ShowAsync. During its own pop, FinishCloseAsync sets the result instead.
        if (!finishing) completion.TrySetResult(null);
    }
}
