/*
 * Shows a read-only macro review text with a case-insensitive literal find, and reports through
 * ShowAsync whether the user confirmed the import. ShowAsync pushes the page modally and links
 * lifetime cancellation to a dispatched close. The buttons, the back button, window stop or
 * destroy, and cancellation all go through CloseAsync. CloseAsync records the first outcome,
 * clears the text and, unless the push is still in progress, hands off to FinishCloseAsync.
 * FinishCloseAsync pops the page and completes the shared TaskCompletionSource. The flags closing,
 * pushing, finishing and shown order these paths so the caller's task completes once.
 */
using System.Threading;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace Dravonor.App;

/// <summary>
/// One preformatted review which preserves control text and its original layout.
/// </summary>
public sealed class MacroLibraryReviewPage : ContentPage
{
    private readonly CancellationToken lifetime;
    /// <summary>
    /// Continuations run asynchronously, so the awaiting caller never resumes inline inside
    /// TrySetResult while FinishCloseAsync or OnDisappearing is still running.
    /// </summary>
    private readonly TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Editor details;
    private readonly Entry search;
    private readonly Label findStatus;
    /// <summary>
    /// Index in details.Text where the next search starts. It is reset to 0 when the query changes,
    /// when nothing matches, or on Clear.
    /// </summary>
    private int nextMatch;
    /// <summary>
    /// Pending outcome: set by the first CloseAsync call, forced to false on cancellation, window
    /// stop or pop failure, and read when completion is set.
    /// </summary>
    private bool result;
    /// <summary>
    /// Set by ShowAsync; FinishCloseAsync pops only when this page is on top of this stack.
    /// </summary>
    private Microsoft.Maui.Controls.INavigation? navigation;
    private Window? observedWindow;
    private bool closing;
    /// <summary>
    /// True while PushModalAsync is pending; CloseAsync then defers the pop, and ShowAsync calls
    /// CloseAsync again once the push returns.
    /// </summary>
    private bool pushing;
    /// <summary>
    /// While true, FinishCloseAsync ignores re-entry, and OnDisappearing, raised by the pop, leaves
    /// completion to FinishCloseAsync's finally block.
    /// </summary>
    private bool finishing;
    private bool shown;
    private readonly Button confirm;

    public MacroLibraryReviewPage(string review, bool canImport, CancellationToken lifetime)
    {
        this.lifetime = lifetime;
        Title = "Review macro library";
        BackgroundColor = Color.FromArgb("0B1423");
        // A per-platform monospace font keeps the review's column layout; with auto-size disabled,
        // the editor fills the star row instead of growing the page.
        details = new Editor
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
                : DeviceInfo.Platform == DevicePlatform.Android ? "monospace" : "Menlo"
        };
        search = new Entry
        {
            Placeholder = "Find text in the full review",
            MaxLength = 512,
            TextColor = Colors.White,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false
        };
        findStatus = new Label { TextColor = Colors.LightSlateGray, FontSize = 12 };
        confirm = new Button { Text = "Import reviewed macros" };
        details.Text = review;
        confirm.IsEnabled = canImport;
        confirm.Clicked += async (_, _) =>
        {
            // Clear disables the button, so the IsEnabled check together with closing and lifetime
            // stops a late click from turning the result to true.
            if (!closing && !lifetime.IsCancellationRequested && confirm.IsEnabled)
            {
                await CloseAsync(true);
            }
        };
        var cancel = new Button { Text = "Cancel" };
        cancel.Clicked += async (_, _) => await CloseAsync(false);
        var findNext = new Button { Text = "Find next" };
        findNext.Clicked += (_, _) => FindNext();
        search.Completed += (_, _) => FindNext();
        search.TextChanged += (_, _) =>
        {
            // Changing the query restarts the search from the beginning and drops the old
            // selection.
            nextMatch = 0;
            findStatus.Text = "";
            details.SelectionLength = 0;
        };
        foreach (var action in new[] { confirm, cancel, findNext })
        {
            action.FontSize = 13;
            action.MinimumHeightRequest = 36;
            action.Padding = new Thickness(12, 6);
            action.BackgroundColor = Color.FromArgb("1E293B");
            action.TextColor = Colors.White;
        }
        var searchRow = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        searchRow.Add(search);
        searchRow.Add(findNext, 1, 0);
        var header = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                new Label
                {
                    Text = Title,
                    TextColor = Colors.White,
                    FontSize = 22,
                    FontAttributes = FontAttributes.Bold
                },
                new Label
                {
                    Text = "Review the complete macro definitions before importing. Importing does not execute them.",
                    TextColor = Colors.LightSlateGray,
                    FontSize = 13
                },
                searchRow,
                findStatus
            }
        };
        var buttons = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        buttons.Add(confirm);
        buttons.Add(cancel, 1, 0);
        var footer = new VerticalStackLayout { Spacing = 6 };
        // When nothing can be imported, confirm stays disabled and this warning explains why.
        if (!canImport)
        {
            footer.Add(new Label
            {
                Text = "All definitions were skipped. Nothing will be imported.",
                TextColor = Colors.Orange,
                FontSize = 13
            });
        }
        footer.Add(new Label
        {
            Text = "Find highlights text without hiding any part of the review.",
            TextColor = Colors.LightSlateGray,
            FontSize = 12
        });
        footer.Add(buttons);
        // Header and footer size to their content, and the review takes the remaining height in
        // the star row.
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
                new RowDefinition(GridLength.Auto)
            }
        };
        content.Add(header);
        content.Add(details, 0, 1);
        content.Add(footer, 0, 2);
        Content = content;
    }

    private void FindNext()
    {
        if (closing || lifetime.IsCancellationRequested)
        {
            return;
        }
        var query = search.Text ?? "";
        var value = details.Text ?? "";
        if (query.Length == 0)
        {
            findStatus.Text = "Enter literal text to find in this review.";
            return;
        }
        // The clamp keeps the start within range if the text has shrunk, for example to "" after
        // Clear, because IndexOf throws when the start is past the length.
        var start = Math.Clamp(nextMatch, 0, value.Length);
        var found = value.IndexOf(query, start, StringComparison.OrdinalIgnoreCase);
        // Example: with text "abcab" and query "AB", the first call selects 0 and sets nextMatch
        // 2, the next selects 3 and sets nextMatch 5, and the third finds nothing from 5, so it
        // wraps back to 0.
        var wrapped = found < 0 && nextMatch > 0;
        if (wrapped)
        {
            found = value.IndexOf(query, StringComparison.OrdinalIgnoreCase);
        }
        if (found < 0)
        {
            findStatus.Text = "No matches in this review.";
            details.SelectionLength = 0;
            nextMatch = 0;
            return;
        }
        details.CursorPosition = found;
        details.SelectionLength = query.Length;
        // The search resumes after the whole match, so overlapping hits are skipped: in "aaa" with
        // query "aa", the second search starts at 2 and wraps to 0.
        nextMatch = found + query.Length;
        findStatus.Text = wrapped
            ? "Wrapped to the first match · case-insensitive literal search."
            : "Match selected · Enter or Find next advances.";
    }

    private void Clear()
    {
        // Drops the full review text once closing starts and disables search and confirm, so later
        // input has no effect.
        details.Text = "";
        search.Text = "";
        search.IsEnabled = false;
        findStatus.Text = "";
        nextMatch = 0;
        confirm.IsEnabled = false;
    }

    /// <summary>
    /// Completes one non-reentrant review exactly once, then removes the full-buffer retention.
    /// </summary>
    private async Task CloseAsync(bool value)
    {
        // Only the first call records its value; later callers that must force false set result
        // themselves.
        if (!closing)
        {
            closing = true;
            result = value;
        }
        if (lifetime.IsCancellationRequested)
        {
            result = false;
        }
        Clear();
        // A pop during a pending push is deferred; ShowAsync finishes the close after
        // PushModalAsync returns.
        if (!pushing)
        {
            await FinishCloseAsync();
        }
    }

    /// <summary>
    /// Dismisses a modal page once without letting presentation failure escape.
    /// </summary>
    private async Task FinishCloseAsync()
    {
        if (finishing)
        {
            return;
        }
        finishing = true;
        try
        {
            // The page may already be gone when the shell itself is shutting down.
            if (navigation?.ModalStack.LastOrDefault() == this)
            {
                await navigation.PopModalAsync();
            }
        }
        catch (Exception)
        {
            // A failed pop is reported to the caller as false instead of an exception.
            result = false;
        }
        finally
        {
            finishing = false;
            // TrySetResult lets only the first completion count, whether it comes from here or
            // from OnDisappearing; result is then reset.
            completion.TrySetResult(!lifetime.IsCancellationRequested && result);
            result = false;
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true suppresses the default back navigation, so dismissal goes through
        // CloseAsync and FinishCloseAsync.
        _ = CloseAsync(false);
        return true;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Unsubscribing first stops repeated appearances from attaching duplicate handlers, and
        // the handlers then attach to the current Window.
        Unsubscribe();
        observedWindow = Window;
        if (observedWindow is not null)
        {
            observedWindow.Stopped += WindowStopped;
            observedWindow.Destroying += WindowStopped;
        }
        // A close requested before the page appeared is replayed after dispatch, once the
        // appearance has finished.
        if (closing || lifetime.IsCancellationRequested)
        {
            // Close after navigation has settled.
            Dispatcher.Dispatch(async () => await CloseAsync(false));
        }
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

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Unsubscribe();
        Clear();
        // Marks the page closed so Find and confirm ignore later input after any dismissal.
        closing = true;
        // When the page disappears other than through FinishCloseAsync, such as a system dismiss,
        // the caller still gets false.
        if (!finishing)
        {
            // Any system dismiss path still terminates the caller instead of leaking it forever.
            result = false;
            completion.TrySetResult(false);
        }
    }

    /// <summary>
    /// Presents the review modally and waits until it is confirmed or dismissed.
    /// </summary>
    public async Task<bool> ShowAsync(INavigation owner)
    {
        // The page is single-use because its completion source can be set only once.
        if (shown)
        {
            throw new InvalidOperationException("This import review was already shown.");
        }
        shown = true;
        if (lifetime.IsCancellationRequested)
        {
            Clear();
            return false;
        }
        navigation = owner;
        pushing = true;
        // The registration callback may run on any thread, so Dispatch moves the close onto the
        // page's dispatcher; disposing the registration on return detaches it.
        using var cancellation = lifetime.Register(() => Dispatcher.Dispatch(async () =>
        {
            result = false;
            await CloseAsync(false);
        }));
        try
        {
            await owner.PushModalAsync(this);
            pushing = false;
            // The platform cancellation callback may have run while PushModalAsync was still settling.
            if (closing || lifetime.IsCancellationRequested)
            {
                await CloseAsync(false);
            }
            // Waits until a close path or OnDisappearing sets completion.
            return await completion.Task;
        }
        finally
        {
            // Runs even if PushModalAsync throws, leaving the page closed and cleared, with no
            // window handlers attached.
            pushing = false;
            closing = true;
            result = false;
            Clear();
            Unsubscribe();
        }
    }
}
