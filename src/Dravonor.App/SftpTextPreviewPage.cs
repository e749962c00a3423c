/*
 * Shows a remote text snapshot in a modal page that offers literal search and clipboard copy, and
 * wipes the displayed text as soon as the page stops being usable. ShowAsync pushes the page and
 * then waits on a completion source, which FinishCloseAsync or OnDisappearing resolves. Lifetime
 * cancellation, the Back button, a platform Back press and window stop or destroy all lead to
 * CloseAsync. The closing, pushing and finishing flags decide whether a close only clears, or
 * clears and also pops the modal. Search results are held in matches and cycled through by
 * selectedMatch.
 */
using Dravonor.Core;

namespace Dravonor.App;

/// <summary>
/// Presents a private, read-only remote-text snapshot.  It deliberately has no
/// edit or restore path and suppresses native text prediction/spell-check
/// services.
/// </summary>
public sealed class SftpTextPreviewPage : ContentPage
{
    /// <summary>
    /// Cancelling this token closes the page, and Active treats the page as unusable from then on.
    /// </summary>
    private readonly CancellationToken lifetime;
    /// <summary>
    /// Continuations run asynchronously, so TrySetResult called inside a navigation callback does
    /// not run ShowAsync's finally block inline in that callback.
    /// </summary>
    private readonly TaskCompletionSource completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Label details = new() { TextColor = Colors.White };
    private readonly Label status = new() { TextColor = Colors.LightSlateGray };
    /// <summary>
    /// Spell-check and prediction are turned off so native text services do not process the
    /// previewed text; auto-size is off because the editor fills the star row.
    /// </summary>
    private readonly Editor text = new()
    {
        IsReadOnly = true,
        AutoSize = EditorAutoSizeOption.Disabled,
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false,
        TextColor = Colors.White,
        BackgroundColor = Color.FromArgb("101B2B"),
        FontFamily =
            DeviceInfo.Platform == DevicePlatform.WinUI ? "Consolas" :
            DeviceInfo.Platform == DevicePlatform.Android ? "monospace" : "Menlo"
    };
    private readonly Button copy = new() { Text = "Copy displayed text" };
    private readonly Entry query = new()
    {
        Placeholder = "Find literal text (case-insensitive)",
        MaxLength = TerminalOutputSearch.MaximumQueryCharacters,
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false,
        TextColor = Colors.White
    };
    private readonly Button next = new()
    {
        Text = "Next match",
        IsEnabled = false
    };
    private readonly Label matchStatus = new()
    {
        TextColor = Colors.LightSlateGray
    };
    /// <summary>
    /// Starts as an empty search result so Matches and Truncated can be read before the first
    /// query.
    /// </summary>
    private TerminalOutputSearchResult matches =
        TerminalOutputSearch.Find(string.Empty, string.Empty, false);
    /// <summary>
    /// -1 means no match is selected; SelectNextMatch increments before indexing, so the first call
    /// selects index 0.
    /// </summary>
    private int selectedMatch = -1;
    private INavigation? navigation;
    private Window? observedWindow;
    private bool closing;
    /// <summary>
    /// True while PushModalAsync is in flight; during that time CloseAsync only clears, and
    /// ShowAsync issues the pop once the push returns.
    /// </summary>
    private bool pushing;
    /// <summary>
    /// Prevents overlapping pops and tells OnDisappearing that FinishCloseAsync's finally block
    /// will complete the wait.
    /// </summary>
    private bool finishing;
    /// <summary>
    /// Each page can be shown only once.
    /// </summary>
    private bool shown;
    private bool copying;

    public SftpTextPreviewPage(
        string route,
        RemoteTextPreview preview,
        CancellationToken lifetime)
    {
        this.lifetime = lifetime;
        Title = "Read-only text preview";
        BackgroundColor = Color.FromArgb("0B1423");
        details.Text =
            route +
            "\n\nRead-only UTF-8 snapshot, limited to the first 64 KiB. " +
            "Reopen to read newer contents. No remote files are changed. " +
            "Copied text remains in your system clipboard after this view " +
            "closes.";
        // Binary previews display nothing, so Copy and Search have no text to act on.
        text.Text = preview.IsBinary ? "" : preview.Text;
        copy.IsEnabled = !preview.IsBinary && preview.Text.Length > 0;
        // Precedence is binary, then truncated, then empty, then complete; a truncated text
        // snapshot reports truncation rather than completeness.
        status.Text = preview.IsBinary
            ? "This file is binary or is not supported UTF-8 text. " +
              "Use Download selected to inspect it with another application."
            : preview.IsTruncated
                ? "Truncated: only the beginning of the file is shown; a split final UTF-8 character may be omitted."
                : preview.Text.Length == 0
                    ? "The text snapshot is empty."
                    : "Complete text snapshot captured.";
        copy.Clicked += async (_, _) => await CopyAsync();
        query.IsEnabled = !preview.IsBinary;
        query.TextChanged += (_, _) => Search();
        next.Clicked += (_, _) => SelectNextMatch();
        var back = new Button { Text = "Back to files" };
        back.Clicked += async (_, _) => await CloseAsync();
        Content = new Grid
        {
            Padding = 16,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            },
            RowSpacing = 8,
            Children =
            {
                new ScrollView
                {
                    Content = new VerticalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            details,
                            status,
                            new Grid
                            {
                                ColumnDefinitions =
                                {
                                    new ColumnDefinition(GridLength.Star),
                                    new ColumnDefinition(GridLength.Auto)
                                },
                                ColumnSpacing = 8,
                                Children = { query, next.Column(1) }
                            },
                            matchStatus
                        }
                    },
                    MaximumHeightRequest = 200
                }.Row(0),
                text.Row(1),
                new FlexLayout
                {
                    Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
                    Children = { copy, back }
                }.Row(2)
            }
        };
    }

    /// <summary>
    /// Nearly every handler checks this again, because closing can happen between any two awaits.
    /// </summary>
    private bool Active => !closing && !lifetime.IsCancellationRequested;

    /// <summary>Shows this page and returns after it is dismissed by any path.</summary>
    public async Task ShowAsync(INavigation owner)
    {
        if (shown) throw new InvalidOperationException("This preview was already shown.");
        shown = true;
        // If the page was closed or cancelled before being shown, it clears and returns without
        // ever being pushed.
        if (!Active)
        {
            Clear();
            return;
        }
        navigation = owner;
        pushing = true;
        // The cancellation callback can run on any thread, so the close is dispatched to the UI
        // thread.
        var registration = lifetime.Register(() => Dispatcher.Dispatch(
            async () => await CloseAsync()));
        try
        {
            await owner.PushModalAsync(this);
            pushing = false;
            // A close that arrived during the push only cleared the page; now that pushing is
            // false, CloseAsync also pops it.
            if (!Active) await CloseAsync();
            await completion.Task;
        }
        finally
        {
            // Runs however the wait ended, including when PushModalAsync throws, and leaves the
            // page permanently inactive and unsubscribed.
            pushing = false;
            closing = true;
            Clear();
            registration.Dispose();
            Unsubscribe();
        }
    }

    private async Task CopyAsync()
    {
        // The copying flag and the disabled button keep clipboard writes from overlapping.
        if (!Active || copying || !copy.IsEnabled) return;
        copying = true;
        copy.IsEnabled = false;
        try
        {
            await Clipboard.Default.SetTextAsync(text.Text ?? "");
            // Active is checked again after the await because the page may have closed while the
            // clipboard call was pending.
            if (Active) status.Text = "Displayed text copied. It remains in the system clipboard after closing this view.";
        }
        catch (Exception)
        {
            if (Active) status.Text = "Clipboard copy failed.";
        }
        finally
        {
            copying = false;
            if (Active) copy.IsEnabled = !string.IsNullOrEmpty(text.Text);
        }
    }

    private void Search()
    {
        if (!Active) return;
        string pattern = query.Text ?? "";
        // An over-long pattern resets to the empty result and does not search.
        if (pattern.Length > TerminalOutputSearch.MaximumQueryCharacters)
        {
            matches = TerminalOutputSearch.Find(string.Empty, string.Empty, false);
            selectedMatch = -1;
            next.IsEnabled = false;
            matchStatus.Text = "Search is limited to 512 characters.";
            return;
        }
        matches = TerminalOutputSearch.Find(text.Text ?? "", pattern, false);
        selectedMatch = -1;
        next.IsEnabled = matches.Matches.Count > 0;
        // Each new query jumps to its first match, because selectedMatch is reset to -1 first.
        if (next.IsEnabled) SelectNextMatch();
        else
        {
            // Clears any highlight left over from the previous query.
            text.SelectionLength = 0;
            matchStatus.Text =
                string.IsNullOrEmpty(query.Text) ? "" : "No matches in this snapshot.";
        }
    }

    private void SelectNextMatch()
    {
        if (!Active || matches.Matches.Count == 0) return;
        // Wraps around; with 3 matches, index 2 advances to (2 + 1) % 3 = 0.
        selectedMatch = (selectedMatch + 1) % matches.Matches.Count;
        var selected = matches.Matches[selectedMatch];
        // SelectionLength moves the editor's caret to the end of the selected
        // range, so establish that final caret position first.  The visible
        // selection still marks the exact match.
        text.CursorPosition = selected.Start;
        text.SelectionLength = selected.Length;
        matchStatus.Text =
            $"Match {selectedMatch + 1} of {matches.Matches.Count}" +
            $"{(matches.Truncated ? "+ (first 1,000 shown)" : "")} · line {selected.LineNumber}";
    }

    /// <summary>
    /// Clears the possibly sensitive displayed copy and search state as soon
    /// as the page can no longer be used, without clearing the clipboard.
    /// </summary>
    private void Clear()
    {
        // Clear is only called once Active is false, so the query reset below fires Search, which
        // returns immediately.
        text.Text = "";
        details.Text = "";
        status.Text = "";
        copy.IsEnabled = false;
        query.Text = "";
        query.IsEnabled = false;
        next.IsEnabled = false;
        matchStatus.Text = "";
        matches = TerminalOutputSearch.Find("", "", false);
        selectedMatch = -1;
    }

    private async Task CloseAsync()
    {
        // Set before Clear so that the handlers triggered by Clear see the page as inactive.
        closing = true;
        Clear();
        // During a push the page is not yet on the modal stack, so popping is left to ShowAsync.
        if (!pushing) await FinishCloseAsync();
    }

    private async Task FinishCloseAsync()
    {
        if (finishing) return;
        finishing = true;
        try
        {
            // Complete after the pop has been issued so waiting code cannot
            // continue while navigation still owns this page.
            if (navigation?.ModalStack.LastOrDefault() == this) await navigation.PopModalAsync();
        }
        catch (Exception)
        {
            // Prefer fail-closed/no waiting if native navigation ownership changed
            // while the page was being dismissed.
        }
        finally
        {
            finishing = false;
            // TrySetResult tolerates completion having already been set by OnDisappearing.
            completion.TrySetResult();
        }
    }

    /// <summary>
    /// Closes the preview on a platform Back press; even if the modal is
    /// already gone, OnDisappearing completes.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        // Never await or pop here; closing/finishing makes a re-entry a
        // harmless no-op.
        CloseAsync();
        // Returning true consumes the press, so the platform does not pop on its own; CloseAsync
        // performs the pop instead.
        return true;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Drops any earlier window subscription so that appearing again does not subscribe twice.
        Unsubscribe();
        observedWindow = Window;
        if (observedWindow is not null)
        {
            // The preview closes when its window is stopped or destroyed, for example when the app
            // is backgrounded.
            observedWindow.Stopped += WindowStopped;
            observedWindow.Destroying += WindowStopped;
        }
        // The page became inactive while it was being shown, so the close is deferred to the next
        // dispatch.
        if (!Active)
            Dispatcher.Dispatch(async () => await CloseAsync());
    }

    /// <summary>
    /// async void is required to match the event handler signature; exceptions are not observed by
    /// any caller.
    /// </summary>
    private async void WindowStopped(object? sender, EventArgs args)
        => await CloseAsync();

    private void Unsubscribe()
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
        Unsubscribe();
        // Disappearing by any route releases ShowAsync, unless FinishCloseAsync is running, in
        // which case its finally block completes the wait.
        closing = true;
        Clear();
        if (!finishing) completion.TrySetResult();
    }
}

/// <summary>
/// Fluent helpers that set Grid attached row and column values and return the element, so they can
/// be used inline in collection initializers.
/// </summary>
file static class PreviewExtensions
{
    public static T Row<T>(this T element, int row) where T : BindableObject
    {
        Grid.SetRow(element, row);
        return element;
    }

    public static T Column<T>(this T element, int column) where T : BindableObject
    {
        Grid.SetColumn(element, column);
        return element;
    }
}
