/*
 * Shows a read-only review text in a modal page with case-insensitive literal find, and reports
 * whether the user confirmed the import. ShowAsync pushes the page and awaits a one-shot
 * completion source, which FinishCloseAsync or OnDisappearing completes. The closing, pushing and
 * finishing flags coordinate close requests from the buttons, back button, window stop or destroy,
 * and lifetime cancellation, including requests that arrive while the push is still in progress.
 * The outcome is true only when confirm started the close and the lifetime was not cancelled when
 * the completion was set.
 */
using Dravonor.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace Dravonor.App;

public sealed class CsvHostImportReviewPage : ContentPage
{
    /// <summary>
    /// Cancelling this token forces a false outcome and closes the page.
    /// </summary>
    private readonly CancellationToken lifetime;
    /// <summary>
    /// Continuations run asynchronously, so ShowAsync resumes outside the TrySetResult calls. Only
    /// the first TrySetResult takes effect.
    /// </summary>
    private readonly TaskCompletionSource<bool> completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Editor details = new()
    {
        TextColor = Colors.White,
        BackgroundColor = Color.FromArgb("081321"),
        FontSize = 14,
        IsReadOnly = true,
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false,
        AutoSize = EditorAutoSizeOption.Disabled,
        FontFamily = DeviceInfo.Platform == DevicePlatform.WinUI
            ? "Consolas"
            : DeviceInfo.Platform == DevicePlatform.Android
                ? "monospace"
                : "Menlo",
    };
    private readonly Entry search = new()
    {
        Placeholder = "Find text in the full review",
        MaxLength = 512,
        TextColor = Colors.White,
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false,
    };
    private readonly Label findStatus = new()
    {
        TextColor = Colors.LightSlateGray,
        FontSize = 12,
    };
    /// <summary>
    /// Index where the next search starts. At 0, a failed search does not wrap.
    /// </summary>
    private int nextMatch;
    /// <summary>
    /// Outcome pending until the completion is set. Only the first CloseAsync writes it, but
    /// cancellation, a failed pop or a window stop can force it to false.
    /// </summary>
    private bool result;
    private INavigation? navigation;
    private Window? observedWindow;
    private bool closing;
    /// <summary>
    /// True while PushModalAsync runs. CloseAsync then defers the pop, because the page is not on
    /// the modal stack yet.
    /// </summary>
    private bool pushing;
    /// <summary>
    /// Blocks re-entry into FinishCloseAsync, and stops OnDisappearing from setting the outcome
    /// while a pop is in progress.
    /// </summary>
    private bool finishing;
    private bool shown;
    private readonly Button confirm = new() { Text = "Import reviewed hosts" };

    public CsvHostImportReviewPage(
        string review,
        bool canImport,
        CancellationToken lifetime,
        string title = "Review CSV host import",
        string confirmText = "Import reviewed hosts",
        string disabledMessage =
            "All rows were skipped. Nothing will be imported.")
    {
        this.lifetime = lifetime;
        Title = title;
        confirm.Text = confirmText;
        BackgroundColor = Color.FromArgb("0B1423");
        details.Text = review;
        confirm.IsEnabled = canImport;
        // Clear disables confirm, so a late click after a close or cancellation does nothing.
        confirm.Clicked += async (_, _) =>
        {
            if (!closing && !lifetime.IsCancellationRequested
                && confirm.IsEnabled)
                await CloseAsync(true);
        };
        var cancel = new Button { Text = "Cancel" };
        cancel.Clicked += async (_, _) => await CloseAsync(false);
        var findNext = new Button { Text = "Find next" };
        findNext.Clicked += (_, _) => FindNext();
        search.Completed += (_, _) => FindNext();
        // Editing the search text restarts the search from the top and drops the current
        // selection.
        search.TextChanged += (_, _) =>
        {
            nextMatch = 0;
            findStatus.Text = "";
            details.SelectionLength = 0;
        };
        foreach (var button in new[] { confirm, cancel, findNext })
        {
            button.FontSize = 13;
            button.MinimumHeightRequest = 36;
            button.Padding = new Thickness(12, 6);
            button.BackgroundColor = Color.FromArgb("1E293B");
            button.TextColor = Colors.White;
        }
        var searchRow = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        searchRow.Add(search);
        searchRow.Add(findNext, 1, 0);
        var summary = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                new Label
                {
                    // Copies Title once, so changing Title later does not update this label.
                    Text = Title,
                    TextColor = Colors.White,
                    FontSize = 22,
                    FontAttributes = FontAttributes.Bold,
                },
                new Label
                {
                    Text = "Review the complete details before continuing.",
                    TextColor = Colors.LightSlateGray,
                    FontSize = 13,
                },
                searchRow,
                findStatus,
            },
        };
        var buttons = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        buttons.Add(confirm);
        buttons.Add(cancel, 1, 0);
        var footer = new VerticalStackLayout
        {
            Spacing = 6,
        };
        if (!canImport)
            footer.Add(new Label
            {
                Text = disabledMessage,
                TextColor = Colors.Orange,
                FontSize = 13,
            });
        footer.Add(new Label
        {
            Text = "Find highlights text without hiding any part "
                + "of the review.",
            TextColor = Colors.LightSlateGray,
            FontSize = 12,
        });
        footer.Add(buttons);
        var content = new Grid
        {
            Padding = 16,
            RowSpacing = 10,
            MaximumWidthRequest = 1000,
            HorizontalOptions = LayoutOptions.Fill,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
            },
        };
        content.Add(summary);
        content.Add(details, 0, 1);
        content.Add(footer, 0, 2);
        Content = content;
    }

    /// <summary>
    /// With text "abcabc" and value "bc", the first call selects index 1 and sets nextMatch to 3.
    /// The next call finds index 4 and sets it to 6. The call after that finds nothing from 6, so
    /// it wraps and selects index 1 again.
    /// </summary>
    private void FindNext()
    {
        if (closing || lifetime.IsCancellationRequested) return;
        var value = search.Text ?? "";
        var text = details.Text ?? "";
        if (value.Length == 0)
        {
            findStatus.Text = "Enter literal text to find in this review.";
            return;
        }
        // Clear can shrink the text below nextMatch, so the start is clamped to stay inside
        // IndexOf's valid range.
        var start = Math.Clamp(nextMatch, 0, text.Length);
        var match = text.IndexOf(value, start, StringComparison.OrdinalIgnoreCase);
        // A wrap is only worth trying when the search did not already start at 0.
        var wrapped = match < 0 && nextMatch > 0;
        if (wrapped)
            match = text.IndexOf(value, StringComparison.OrdinalIgnoreCase);
        if (match < 0)
        {
            findStatus.Text = "No matches in this review.";
            details.SelectionLength = 0;
            nextMatch = 0;
            return;
        }
        // The selection extends from the cursor, so the cursor is set before the selection length.
        details.CursorPosition = match;
        details.SelectionLength = value.Length;
        nextMatch = match + value.Length;
        findStatus.Text = wrapped
            ? "Wrapped to the first match · case-insensitive literal search."
            : "Match selected · Enter or Find next advances.";
    }

    private void Clear()
    {
        details.Text = "";
        search.Text = "";
        search.IsEnabled = false;
        findStatus.Text = "";
        nextMatch = 0;
        confirm.IsEnabled = false;
    }

    /// <summary>
    /// When pushing, this returns without popping, and ShowAsync calls it again after the push
    /// completes.
    /// </summary>
    private async Task CloseAsync(bool value)
    {
        if (!closing)
        {
            closing = true;
            result = value;
        }
        // Cancellation overrides even a confirmed result.
        if (lifetime.IsCancellationRequested) result = false;
        Clear();
        if (pushing) return;
        await FinishCloseAsync();
    }

    private async Task FinishCloseAsync()
    {
        if (finishing) return;
        finishing = true;
        try
        {
            // Pops only when this page is on top, so another modal page is never popped in its
            // place.
            if (navigation?.ModalStack.LastOrDefault() == this)
                await navigation.PopModalAsync();
        }
        catch (Exception)
        {
            // If the pop fails, the outcome becomes false.
            result = false;
        }
        finally
        {
            finishing = false;
            // If OnDisappearing already set the completion, this call is ignored.
            completion.TrySetResult(!lifetime.IsCancellationRequested && result);
            result = false;
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the platform back action. The close runs without being awaited.
        CloseAsync(false);
        return true;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The page's Window can change between appearances, so the old handlers are detached
        // before the new ones are attached.
        Unsubscribe();
        observedWindow = Window;
        if (observedWindow is not null)
        {
            observedWindow.Stopped += WindowStopped;
            observedWindow.Destroying += WindowStopped;
        }
        // A close requested during the push, or a cancellation, is carried out once the page is
        // showing.
        if (closing || lifetime.IsCancellationRequested)
            Dispatcher.Dispatch(async () => await CloseAsync(false));
    }

    private async void WindowStopped(object? sender, EventArgs args)
    {
        result = false;
        await CloseAsync(false);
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
    /// Covers a page removed by any route. If FinishCloseAsync is not running, the outcome is
    /// false.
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

    /// <summary>
    /// Each page can be shown only once. If the lifetime is already cancelled, it returns false
    /// without pushing.
    /// </summary>
    public async Task<bool> ShowAsync(INavigation owner)
    {
        if (shown)
            throw new InvalidOperationException(
                "This import review was already shown.");
        shown = true;
        if (lifetime.IsCancellationRequested)
        {
            Clear();
            return false;
        }
        navigation = owner;
        pushing = true;
        // The cancellation callback may run on any thread, so the close is dispatched to the UI
        // thread. The registration ends when the method returns.
        using var registration = lifetime.Register(
            () => Dispatcher.Dispatch(async () =>
            {
                result = false;
                await CloseAsync(false);
            }));
        try
        {
            await owner.PushModalAsync(this);
            pushing = false;
            if (closing || lifetime.IsCancellationRequested)
                await CloseAsync(false);
            // Waits for FinishCloseAsync or OnDisappearing to set the outcome.
            return await completion.Task;
        }
        finally
        {
            // pushing is still true only if PushModalAsync threw. The page is then marked closed
            // and cleaned up, and the exception propagates.
            if (pushing)
            {
                pushing = false;
                closing = true;
                result = false;
                Clear();
                Unsubscribe();
            }
        }
    }
}
