/*
 * Shows a pending terminal hyperlink's full address and ASCII host in a modal page and returns
 * whether the user chose to open it, copy it or cancel. ShowAsync pushes the page only onto an
 * empty modal stack while the link is still current, then waits for the first result, which may
 * come from a button, the back button, lifetime cancellation, the window stopping or being
 * destroyed, or a 100 ms poll that cancels once the link is no longer current. Every exit path
 * clears the displayed text and goes through FinishDismissalAsync, which pops the page and
 * completes the dismissed signal. A chosen action is returned only if the link is still current
 * and the modal stack is empty after dismissal. Each instance can be shown once.
 */
using Dravonor.Core;

namespace Dravonor.App;

/// <summary>Provides terminal-link review before its native prompt is dismissed.</summary>
internal sealed class TerminalLinkPage : ContentPage
{
    private readonly CancellationToken lifetime;
    private readonly Func<bool> isCurrent;
    /// <summary>
    /// Only the first result counts because later calls use TrySetResult. Continuations run
    /// asynchronously, so ShowAsync does not resume inline inside the click or cancel handler that
    /// sets the result.
    /// </summary>
    private readonly TaskCompletionSource<TerminalLinkAction> completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completes once the page is off the modal stack or its window is gone. ShowAsync waits on it
    /// before returning.
    /// </summary>
    private readonly TaskCompletionSource dismissed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Editor destination = new()
    {
        IsReadOnly = true,
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false,
        TextColor = Colors.White,
        BackgroundColor = Color.FromArgb("152238"),
        AutoSize = EditorAutoSizeOption.Disabled
    };
    private readonly Label host = new()
    {
        TextColor = Colors.White,
        LineBreakMode = LineBreakMode.WordWrap
    };
    private INavigation? navigation;
    private Window? observedWindow;
    private IDispatcherTimer? timer;
    /// <summary>
    /// shown allows only one ShowAsync call. pushing defers dismissal while PushModalAsync is in
    /// flight. closing marks that a result exists. finishing stops FinishDismissalAsync from
    /// re-entering. canceled makes Current false for good.
    /// </summary>
    private bool shown, pushing, closing, finishing, canceled;

    /// <param name="link">The validated, redacted pending link.</param>
    /// <param name="lifetime">The owning store's lifetime.</param>
    /// <param name="isCurrent">Checks that the store still renders the selected anchor.</param>
    public TerminalLinkPage(TerminalHyperlink link,
        CancellationToken lifetime, Func<bool> isCurrent)
    {
        this.lifetime = lifetime;
        this.isCurrent = isCurrent;
        Title = "Review terminal link";
        BackgroundColor = Color.FromArgb("0B1423");
        destination.Text = link.DisplayTarget;
        host.Text = $"Destination host (ASCII): {link.DisplayHost}";
        SemanticProperties.SetDescription(destination,
            "Full terminal-provided destination address. Review it before opening or copying.");

        var actions = new HorizontalStackLayout { Spacing = 8 };
        // Each iteration has its own deconstructed action, so every button's handler captures its
        // own value.
        foreach ((var title, TerminalLinkAction action) in
                 new[] { ("Open browser", TerminalLinkAction.Open),
                         ("Copy address", TerminalLinkAction.Copy),
                         ("Cancel", TerminalLinkAction.Cancel) })
        {
            var button = new Button { Text = title, FontSize = 13, Padding = new Thickness(10, 6) };
            button.Clicked += (_, _) => Choose(action);
            actions.Add(button);
        }
        var header = new VerticalStackLayout { Spacing = 8 };
        header.Children.Add(new Label
        {
            Text = "Review terminal link",
            FontSize = 22,
            TextColor = Colors.White
        });
        header.Children.Add(host);
        header.Children.Add(new Label
        {
            Text = "The remote terminal supplied this address. Its visible label may be misleading. " +
                   "Opening sends the address to your browser; copying places it on the system clipboard. " +
                   "The address may contain secrets.",
            TextColor = Colors.LightSlateGray
        });
        var root = new Grid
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
        // With no row given, the header goes into row 0, column 0.
        root.Add(header);
        root.Add(destination, 0, 1);
        root.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = actions }, 0, 2);
        Content = root;
    }

    private bool Current()
    {
        return !lifetime.IsCancellationRequested && !canceled && isCurrent();
    }

    private void Choose(TerminalLinkAction action)
    {
        if (closing) return;
        // A choice is honored only while this page is the top modal and still current. If another
        // modal has been pushed over it, Open becomes Cancel.
        if (!ReferenceEquals(navigation?.ModalStack.LastOrDefault(), this) || !Current()) action = TerminalLinkAction.Cancel;
        closing = true;
        completion.TrySetResult(action);
        Clear();
        _ = FinishDismissalAsync();
    }

    private void Cancel()
    {
        canceled = true;
        closing = true;
        completion.TrySetResult(TerminalLinkAction.Cancel);
        // The lifetime registration may call Cancel off the UI thread, so the clearing and popping
        // are dispatched.
        Dispatcher.Dispatch(async () =>
        {
            Clear();
            await FinishDismissalAsync();
        });
    }

    private async Task FinishDismissalAsync()
    {
        // While the push is pending, the pop is skipped. ShowAsync calls this again after
        // PushModalAsync returns.
        if (pushing || finishing) return;
        finishing = true;
        try
        {
            if (ReferenceEquals(navigation?.ModalStack.LastOrDefault(), this))
                await navigation!.PopModalAsync(false);
            // Dismissal counts only when the page is nowhere on the stack, not merely when it is
            // off the top.
            if (navigation?.ModalStack.Contains(this) != true)
            {
                Unsubscribe();
                dismissed.TrySetResult();
            }
        }
        catch (Exception)
        {
            // A failed pop is treated as dismissal, and Current is forced false so that ShowAsync
            // returns Cancel.
            canceled = true;
            Unsubscribe();
            dismissed.TrySetResult();
        }
        finally
        {
            finishing = false;
        }
    }

    public async Task<TerminalLinkAction> ShowAsync(INavigation owner)
    {
        if (shown) throw new InvalidOperationException("This link review was already shown.");
        shown = true;
        // If the modal stack is not empty or the link is stale, the page is never pushed.
        if (owner.ModalStack.Count != 0 || !Current())
        {
            Clear();
            return TerminalLinkAction.Cancel;
        }
        navigation = owner;
        pushing = true;
        // Registering on an already canceled token runs Cancel at once. The registration is
        // disposed when the method exits.
        using var cancellation = lifetime.Register(Cancel);
        try
        {
            // Rechecked because cancellation may have happened between the first check and the
            // registration.
            if (!Current()) return TerminalLinkAction.Cancel;
            await owner.PushModalAsync(this, false);
            pushing = false;
            // The link may have gone stale while the push was awaited.
            if (!Current()) Cancel();
            TerminalLinkAction selected = await completion.Task;
            closing = true;
            await FinishDismissalAsync();
            await dismissed.Task;
            // A recorded choice still becomes Cancel if the link went stale during dismissal or a
            // modal remains on the stack.
            return Current() && owner.ModalStack.Count == 0 ? selected : TerminalLinkAction.Cancel;
        }
        finally
        {
            // Runs on every exit, including a throwing PushModalAsync, so the text is cleared and
            // a pop is attempted.
            pushing = false;
            closing = true;
            Clear();
            await FinishDismissalAsync();
            if (dismissed.Task.IsCompleted) Unsubscribe();
        }
    }

    /// <summary>
    /// Returning true consumes the back press, so Cancel alone drives the dismissal.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        Cancel();
        return true;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // OnAppearing can fire more than once, so old handlers and the old timer are removed
        // before new ones are attached.
        Unsubscribe();
        observedWindow = Window;
        if (observedWindow is not null)
        {
            observedWindow.Stopped += WindowStopped;
            observedWindow.Destroying += WindowDestroyed;
        }
        timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(100);
        timer.Tick += CheckCurrent;
        timer.Start();
        // If the page reappears after a result was chosen, or while it is stale, it is dismissed
        // again.
        if (closing || !Current()) Cancel();
    }

    private void CheckCurrent(object? sender, EventArgs args)
    {
        if (!Current()) Cancel();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // If the page disappears without a chosen action, for example through a system pop, the
        // result is Cancel.
        if (!closing) Cancel();
        if (navigation?.ModalStack.Contains(this) != true)
        {
            Unsubscribe();
            dismissed.TrySetResult();
        }
    }

    private void WindowStopped(object? sender, EventArgs args) => Cancel();

    /// <summary>
    /// The page cannot be popped normally once its window is gone, so dismissed is signaled
    /// directly.
    /// </summary>
    private void WindowDestroyed(object? sender, EventArgs args)
    {
        Cancel();
        Clear();
        Unsubscribe();
        dismissed.TrySetResult();
    }

    /// <summary>
    /// Only detaches handlers and stops the timer. It leaves the result and the dismissed signal
    /// alone.
    /// </summary>
    private void Unsubscribe()
    {
        if (timer is not null)
        {
            timer.Stop();
            timer.Tick -= CheckCurrent;
            timer = null;
        }
        if (observedWindow is not null)
        {
            observedWindow.Stopped -= WindowStopped;
            observedWindow.Destroying -= WindowDestroyed;
        }
        observedWindow = null;
    }

    private void Clear()
    {
        // Link metadata can be sensitive; never retain it after dismissal.
        try
        {
            destination.Text = "";
            host.Text = "";
        }
        catch (Exception) {}
    }
}
