/*
 * A single-use modal page shows a read-only transfer review, lets the user search it, and resolves
 * one bool that is true only when the user confirms while new files exist and the lifetime token
 * is not cancelled. ShowAsync pushes the page and awaits a TaskCompletionSource. Confirm, cancel,
 * the back button, window stop or destroy, and token cancellation all go through CloseAsync, which
 * clears the UI and completes that source. OnDisappearing does the same clearing and completing
 * for any other exit. The closing, pushing and finishing flags keep the first close's result and
 * delay the pop until the push has finished.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Devices;

namespace Dravonor.App;

public sealed class SftpUploadReviewPage : ContentPage
{
    readonly CancellationToken lifetime;
    /// <summary>
    /// Continuations run asynchronously, so ShowAsync does not resume inline inside the
    /// TrySetResult calls made from event handlers and finally blocks.
    /// </summary>
    readonly TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly Editor details;
    readonly Entry search;
    readonly Label findStatus;
    /// <summary>
    /// Index in the review text where the next search starts; it goes back to 0 on a new query or
    /// when nothing is found.
    /// </summary>
    int nextMatch;
    bool result;
    INavigation? navigation;
    Window? observedWindow;
    bool closing;
    /// <summary>
    /// True while PushModalAsync is running; CloseAsync then only records the result, and ShowAsync
    /// finishes the close after the push.
    /// </summary>
    bool pushing;
    /// <summary>
    /// Guards FinishCloseAsync against re-entry and tells OnDisappearing that the completion is
    /// being set elsewhere.
    /// </summary>
    bool finishing;
    bool shown;
    readonly Button confirm = new() { Text = "Upload new files" };

    public SftpUploadReviewPage(string review, bool hasNewFiles, CancellationToken lifetime, bool downloading = false)
    {
        this.lifetime = lifetime;
        Title = downloading ? "Review download queue" : "Review upload queue";
        if (downloading) confirm.Text = "Download new files";
        BackgroundColor = Color.FromArgb("0B1423");
        details = new()
        {
            Text = review, TextColor = Colors.White, BackgroundColor = Color.FromArgb("081321"),
            FontSize = 14, IsReadOnly = true, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false,
            AutoSize = EditorAutoSizeOption.Disabled,
            FontFamily = DeviceInfo.Platform == DevicePlatform.WinUI ? "Consolas"
                : DeviceInfo.Platform == DevicePlatform.Android ? "monospace" : "Menlo",
        };
        confirm.IsEnabled = hasNewFiles;
        // The handler rechecks what Clear and the constructor enforce, so a click after closing or
        // cancellation does nothing.
        confirm.Clicked += async (_, _) => { if (!closing && !lifetime.IsCancellationRequested && confirm.IsEnabled) await CloseAsync(true); };
        var cancel = new Button { Text = "Cancel" };
        cancel.Clicked += async (_, _) => await CloseAsync(false);
        search = new() { Placeholder = "Find text in the full review", MaxLength = 512, TextColor = Colors.White, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false };
        var find = new Button { Text = "Find next" };
        findStatus = new() { TextColor = Colors.LightSlateGray, FontSize = 12 };
        find.Clicked += (_, _) => FindNext();
        search.Completed += (_, _) => FindNext();
        // Editing the query restarts the search from the top and drops the old selection.
        search.TextChanged += (_, _) => { nextMatch = 0; findStatus.Text = ""; details.SelectionLength = 0; };
        foreach (var button in new[] { confirm, cancel, find })
        {
            button.FontSize = 13; button.MinimumHeightRequest = 36; button.Padding = new(12, 6);
            button.BackgroundColor = Color.FromArgb("1E293B"); button.TextColor = Colors.White;
        }
        var header = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                new Label { Text = Title, TextColor = Colors.White, FontSize = 22, FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold },
                new Label { Text = "Review every destination and skipped item. Transfer warnings and limits remain in the full plan below.", TextColor = Colors.LightSlateGray, FontSize = 13 }
            }
        };
        var searchRow = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) } };
        searchRow.Add(search); searchRow.Add(find, 1, 0);
        header.Children.Add(searchRow);
        header.Children.Add(findStatus);
        var actionRow = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) } };
        actionRow.Add(confirm); actionRow.Add(cancel, 1, 0);
        var footer = new VerticalStackLayout { Spacing = 6 };
        if (!hasNewFiles) footer.Children.Add(new Label { Text = "No files can be transferred. Nothing will be written.", TextColor = Colors.Orange, FontSize = 13 });
        footer.Children.Add(new Label { Text = "Find highlights text without hiding any part of the review.", TextColor = Colors.LightSlateGray, FontSize = 12 });
        footer.Children.Add(actionRow);
        var layout = new Grid
        {
            Padding = 16, RowSpacing = 10, MaximumWidthRequest = 1000, HorizontalOptions = LayoutOptions.Fill,
            RowDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) }
        };
        layout.Add(header); layout.Add(details, 0, 1); layout.Add(footer, 0, 2);
        Content = layout;
    }

    /// <summary>
    /// Example: with text "abcabc" and query "bc", the first call selects index 1 and sets
    /// nextMatch to 3. The next call finds index 4 and sets nextMatch to 6. The call after that
    /// finds nothing from 6, wraps because nextMatch &gt; 0, and selects index 1 again.
    /// </summary>
    void FindNext()
    {
        if (closing || lifetime.IsCancellationRequested) return;
        var query = search.Text ?? "";
        var text = details.Text ?? "";
        if (query.Length == 0) { findStatus.Text = "Enter literal text to find in this review."; return; }
        // Clamp keeps the start index valid if the text has become shorter, as it does after
        // Clear.
        var start = Math.Clamp(nextMatch, 0, text.Length);
        var match = text.IndexOf(query, start, StringComparison.OrdinalIgnoreCase);
        var wrapped = match < 0 && nextMatch > 0;
        if (wrapped) match = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
        // An absent query resets the search so the next attempt starts from the top.
        if (match < 0) { findStatus.Text = "No matches in this review."; details.SelectionLength = 0; nextMatch = 0; return; }
        details.CursorPosition = match;
        details.SelectionLength = query.Length;
        nextMatch = match + query.Length;
        findStatus.Text = wrapped ? "Wrapped to the first match · case-insensitive literal search."
            : "Match selected · Enter or Find next advances.";
    }

    /// <summary>
    /// Empties the review and disables search and confirm, so nothing can be found or confirmed
    /// once a close has begun.
    /// </summary>
    void Clear()
    {
        details.Text = "";
        search.Text = "";
        search.IsEnabled = false;
        findStatus.Text = "";
        nextMatch = 0;
        confirm.IsEnabled = false;
    }

    async Task CloseAsync(bool value)
    {
        // Only the first close records its value; later calls can still force the result to false.
        if (!closing) { closing = true; result = value; }
        // A cancelled lifetime never reports success.
        if (lifetime.IsCancellationRequested) result = false;
        Clear();
        if (!pushing) await FinishCloseAsync();
    }

    async Task FinishCloseAsync()
    {
        if (finishing) return;
        finishing = true;
        try
        {
            // The page pops only if it is the topmost modal, so a page pushed above it is not
            // removed.
            if (navigation?.ModalStack.LastOrDefault() == this) await navigation!.PopModalAsync();
        }
        catch (Exception)
        {
            // A failed pop reports the transfer as not confirmed.
            result = false;
        }
        finally
        {
            finishing = false;
            // During the pop, finishing is still true, so OnDisappearing leaves this completion to
            // set the real result; TrySetResult ignores any later attempts.
            completion.TrySetResult(!lifetime.IsCancellationRequested && result);
            result = false;
        }
    }

    /// <summary>
    /// Returning true consumes the system back action; the page pops itself through CloseAsync and
    /// reports false.
    /// </summary>
    protected override bool OnBackButtonPressed() { _ = CloseAsync(false); return true; }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Unsubscribing first prevents duplicate handlers when the page appears again or moves to
        // another window.
        Unsubscribe();
        observedWindow = Window;
        if (observedWindow is not null)
        {
            observedWindow.Stopped += WindowStopped;
            observedWindow.Destroying += WindowStopped;
        }
        // A close requested before the page appeared is dispatched to run after OnAppearing rather
        // than during it.
        if (closing || lifetime.IsCancellationRequested) Dispatcher.Dispatch(async () => await CloseAsync(false));
    }

    async void WindowStopped(object? sender, EventArgs args)
    {
        // A stopped or destroyed window overrides a pending confirm.
        result = false;
        await CloseAsync(false);
    }

    void Unsubscribe()
    {
        if (observedWindow is not null)
        {
            observedWindow.Stopped -= WindowStopped;
            observedWindow.Destroying -= WindowStopped;
        }
        observedWindow = null;
    }

    /// <summary>
    /// This covers the page leaving the screen by any route, including ones it did not start; it
    /// completes with false unless FinishCloseAsync is already setting the result.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Unsubscribe();
        Clear();
        closing = true;
        if (!finishing)
        {
            result = false;
            completion.TrySetResult(false);
        }
    }

    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "The registration is linear and is disposed on every modal exit path.")]
    public async Task<bool> ShowAsync(INavigation owner)
    {
        if (shown) throw new InvalidOperationException("This upload review was already shown.");
        shown = true;
        // If the token is already cancelled, the page is never pushed.
        if (lifetime.IsCancellationRequested)
        {
            Clear();
            return false;
        }
        navigation = owner;
        pushing = true;
        // The cancellation callback can run on whichever thread cancels the token, so it
        // dispatches to the page's dispatcher before touching the UI.
        var registration = lifetime.Register(() => Dispatcher.Dispatch(async () => { result = false; await CloseAsync(false); }));
        try
        {
            await owner.PushModalAsync(this);
            pushing = false;
            // A close requested during the push was deferred by the pushing flag and is carried
            // out now.
            if (closing || lifetime.IsCancellationRequested) await CloseAsync(false);
            return await completion.Task;
        }
        finally
        {
            // This also runs if PushModalAsync throws. It leaves the page closed and cleared, and
            // disposing the registration stops later cancellation from reaching this page.
            pushing = false;
            closing = true;
            result = false;
            Clear();
            Unsubscribe();
            registration.Dispose();
        }
    }
}
