/*
 * Shows a modal page that asks the user to confirm a terminal paste and turns the answer into one
 * bool. ShowAsync pushes the page and awaits a TaskCompletionSource that can be completed with
 * true only when Send was the first choice, the pop did not throw and the lifetime token is not
 * cancelled. Cancel, the back button, a stopped or destroyed window, cancellation and disappearing
 * all resolve it to false. The closing, pushing and finishing flags coordinate these overlapping
 * exits: the first choice is latched, the pop waits until the push returns, and a second
 * concurrent pop is skipped. Each instance can be shown once.
 */
using Dravonor.Core;

namespace Dravonor.App;

public sealed class TerminalPasteReviewPage : ContentPage
{
    private readonly CancellationToken lifetime;
    /// <summary>
    /// RunContinuationsAsynchronously keeps the caller awaiting ShowAsync from resuming inline
    /// inside TrySetResult while FinishCloseAsync or OnDisappearing is still mid-step.
    /// </summary>
    private readonly TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Editor details = new()
    {
        TextColor = Colors.White,
        BackgroundColor = Color.FromArgb("081321"),
        IsReadOnly = true,
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false
    };
    private readonly Label recipients = new() { TextColor = Colors.White };
    private readonly Label heading = new()
    {
        TextColor = Colors.White,
        FontSize = 20,
        MaxLines = 2,
        LineBreakMode = LineBreakMode.TailTruncation
    };
    /// <summary>
    /// Pending outcome, read only when the completion is set and reset to false afterwards so a
    /// later path cannot report a stale true.
    /// </summary>
    private bool result;
    private INavigation? navigation;
    private Window? observedWindow;
    /// <summary>
    /// closing latches the first choice; pushing means PushModalAsync has not returned, so the pop
    /// must wait; finishing guards against a second concurrent pop.
    /// </summary>
    private bool closing;
    private bool pushing;
    private bool finishing;
    /// <summary>
    /// Set by the first ShowAsync call so the single-use completion is never awaited twice.
    /// </summary>
    private bool shown;

    public TerminalPasteReviewPage(
        string destination,
        TerminalPastePreview preview,
        CancellationToken lifetime)
    {
        this.lifetime = lifetime;
        Title = "Review terminal paste";
        BackgroundColor = Color.FromArgb("0B1423");
        heading.Text = $"Paste · {preview.Characters} characters · {preview.LineBreaks} line breaks";
        recipients.Text = destination;
        details.Text = preview.Text;

        var send = new Button { Text = "Paste into these shells" };
        send.Clicked += async (_, _) => await CloseAsync(true);
        var cancel = new Button { Text = "Cancel" };
        cancel.Clicked += async (_, _) => await CloseAsync(false);
        foreach (var button in new[] { send, cancel })
        {
            button.FontSize = 13;
            button.Padding = new Thickness(10, 6);
            button.TextColor = Colors.White;
            button.BackgroundColor = Color.FromArgb("1E293B");
        }
        var actions = new Grid { ColumnSpacing = 8 };
        actions.ColumnDefinitions = new ColumnDefinitionCollection(
            new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(GridLength.Auto));
        actions.Add(send);
        actions.Add(cancel, 1, 0);

        var top = new VerticalStackLayout { Spacing = 6 };
        top.Children.Add(heading);
        top.Children.Add(new Label
        {
            Text = "Recipients · line breaks can execute commands. Control characters are shown as ⟦markers⟧; the original clipboard text will be sent.",
            TextColor = Colors.LightSlateGray
        });
        top.Children.Add(new ScrollView
        {
            Content = recipients,
            HeightRequest = 100
        });
        var layout = new Grid
        {
            Padding = 16,
            RowSpacing = 10,
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto))
        };
        layout.Add(top);
        layout.Add(details, 0, 1);
        layout.Add(actions, 0, 2);
        // The suffix is appended to the heading built above, e.g. "Paste · 12 characters · 1 line
        // breaks · ends with Enter".
        if (preview.EndsWithLineBreak)
        {
            heading.Text += " · ends with Enter";
        }
        Content = layout;
    }

    /// <summary>
    /// Empties the paste text from the controls as soon as the page starts closing.
    /// </summary>
    private void Clear()
    {
        details.Text = "";
        recipients.Text = "";
        heading.Text = "";
    }

    private async Task CloseAsync(bool value)
    {
        // Only the first call records its value, so a Cancel after Send, or a Send after Cancel,
        // cannot change the latched choice.
        if (!closing)
        {
            closing = true;
            result = value;
        }
        // Cancellation overrides a latched true, even one recorded by an earlier call.
        if (lifetime.IsCancellationRequested)
        {
            result = false;
        }
        Clear();
        // While the push is pending the page may not be on the modal stack yet; ShowAsync calls
        // CloseAsync again once the push returns.
        if (!pushing)
        {
            await FinishCloseAsync();
        }
    }

    private async Task FinishCloseAsync()
    {
        if (finishing)
        {
            return;
        }
        finishing = true;
        try
        {
            // Pops only when this page is topmost, so a page that is already gone, or one with
            // another modal above it, is never popped in error.
            if (navigation?.ModalStack.LastOrDefault() == this)
            {
                await navigation.PopModalAsync();
            }
        }
        catch (Exception)
        {
            // A failed pop resolves the review as declined.
            result = false;
        }
        finally
        {
            finishing = false;
            // TrySetResult ignores every call after the first, so an earlier false from
            // OnDisappearing stays final.
            completion.TrySetResult(!lifetime.IsCancellationRequested && result);
            result = false;
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true suppresses the default back navigation, and the page closes through the
        // normal path instead.
        _ = CloseAsync(false);
        return true;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Removes handlers from an earlier appearance before subscribing again, so the window
        // events are not handled twice.
        Unsubscribe();
        observedWindow = Window;
        if (observedWindow is not null)
        {
            observedWindow.Stopped += WindowStopped;
            observedWindow.Destroying += WindowStopped;
        }
        // A close or cancellation that arrived during the push is replayed once the page is
        // visible; dispatching runs it after this callback returns.
        if (closing || lifetime.IsCancellationRequested)
        {
            Dispatcher.Dispatch(async () => await CloseAsync(false));
        }
    }

    /// <summary>
    /// An event handler, hence async void; a stopped or destroyed window counts as declining.
    /// </summary>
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
        // Any disappearance ends the review; if no pop is in progress, nothing else will complete
        // the task, so it completes with false here.
        closing = true;
        if (!finishing)
        {
            result = false;
            completion.TrySetResult(false);
        }
    }

    public async Task<bool> ShowAsync(INavigation owner)
    {
        if (shown)
        {
            throw new InvalidOperationException("This paste review was already shown.");
        }
        shown = true;
        // An already cancelled lifetime returns false without pushing, and the page still cannot
        // be shown again.
        if (lifetime.IsCancellationRequested)
        {
            Clear();
            return false;
        }
        navigation = owner;
        pushing = true;
        // The token may fire on any thread, so the close is marshalled onto the page's dispatcher;
        // the registration is disposed when ShowAsync exits.
        using var registration = lifetime.Register(() => Dispatcher.Dispatch(async () =>
        {
            result = false;
            await CloseAsync(false);
        }));
        try
        {
            await owner.PushModalAsync(this);
            // Cleared before the recheck so the CloseAsync below can pop instead of deferring
            // again.
            pushing = false;
            if (closing || lifetime.IsCancellationRequested)
            {
                await CloseAsync(false);
            }
            return await completion.Task;
        }
        finally
        {
            // Leaves the page closed and emptied however ShowAsync exits, including when
            // PushModalAsync throws.
            pushing = false;
            closing = true;
            result = false;
            Clear();
            Unsubscribe();
        }
    }
}
