/*
 * Builds a modal page from an SSH authentication challenge and returns the user's answers through
 * ShowAsync. The page shows the host identity and the filtered server text, and adds one
 * password-masked entry per prompt. ShowAsync pushes the page and then awaits a completion source:
 * the Send button fills it with answers, and any cancel path cancels it. A second source,
 * Dismissal, completes once the page has left the modal stack or cleanup has given up.
 * Cancellation can come from the lifetime token, the Cancel button, the back button, the page
 * disappearing unexpectedly, or the window stopping or being destroyed. Entry text and unreturned
 * answer arrays are wiped on every exit, and ShowAsync may run only once per page.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Text;
using Dravonor.Ssh;

namespace Dravonor.App;

internal sealed class SshChallengePage : ContentPage
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting ShowAsync continuation from running inline
    /// inside the click handler or Cancel while their state changes are still in progress.
    /// </summary>
    private readonly TaskCompletionSource<IReadOnlyList<string>> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completes when the page is off the modal stack, or when cleanup failed or could not be
    /// dispatched, so callers are not left waiting on a page that will never pop.
    /// </summary>
    private readonly TaskCompletionSource dismissed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationToken lifetime;
    private readonly Action cancelAll;
    private readonly Entry[] entries;
    private readonly Button submit;
    private INavigation? navigation;
    private Window? observedWindow;
    private string[]? submitted;
    /// <summary>
    /// shown enforces a single ShowAsync call. pushing stops FinishDismissalAsync from popping
    /// before PushModalAsync has finished. closing marks a disappearance as expected. finishing
    /// blocks a second pop from starting while one is still running.
    /// </summary>
    private bool shown, pushing, closing, finishing;
    /// <summary>
    /// An int rather than a bool so that Interlocked and Volatile can be used on it, because Cancel
    /// may run on the token's callback thread.
    /// </summary>
    private int canceled;
    public Task Dismissal => dismissed.Task;
    public SshChallengePage(SshAuthenticationChallenge challenge, CancellationToken lifetime, Action cancelAll)
    {
        ArgumentNullException.ThrowIfNull(challenge); ArgumentNullException.ThrowIfNull(cancelAll);
        // Rejects more than 8 prompts, duplicate prompt ids, or an undefined role. For example,
        // three prompts with ids a, a and b give 2 distinct ids, which is not 3, so the
        // constructor throws.
        if (challenge.Prompts.Count > 8 || challenge.Prompts.Select(prompt => prompt.Id).Distinct().Count() != challenge.Prompts.Count || !Enum.IsDefined(challenge.Host.Role)) throw new ArgumentException("Invalid SSH authentication challenge.");
        this.lifetime = lifetime; this.cancelAll = cancelAll;
        Title = "SSH authentication"; BackgroundColor = Color.FromArgb("0B1423");
        var form = new VerticalStackLayout { Spacing = 10 };
        form.Add(new Label { Text = "SSH authentication", FontSize = 22, FontAttributes = FontAttributes.Bold, TextColor = Colors.White });
        form.Add(new Label { Text = challenge.Host.Role == SshAuthenticationRole.JumpHost ? "Verified SSH jump host" : "Verified SSH destination", TextColor = Colors.LightGreen });
        form.Add(new Label { Text = Plain(challenge.Host.Name, 256), TextColor = Colors.White, FontAttributes = FontAttributes.Bold });
        form.Add(new Label { Text = $"{Plain(challenge.Host.Username, 256)} @ {Plain(challenge.Host.Address, 253)}:{challenge.Host.Port}", TextColor = Colors.White });
        form.Add(new Label { Text = Plain(challenge.Host.HostKeySha256, 128), TextColor = Colors.LightSlateGray, FontSize = 12 });
        form.Add(new Label { Text = "The following text comes from this SSH server. Answers go only to this authentication attempt and are not saved or broadcast.", TextColor = Colors.LightSlateGray });
        // Only the instruction keeps its newlines, with a limit of 4096 UTF-16 units. If nothing
        // is left after filtering, no label is added.
        var instruction = Plain(challenge.Instruction, 4096, lines: true);
        if (instruction.Length > 0) form.Add(new Label { Text = instruction, TextType = TextType.Text, TextColor = Colors.White });
        // Entries are created in prompt order, so index i of the submitted answers matches prompt
        // i.
        entries = challenge.Prompts.Select(prompt =>
        {
            var label = Plain(prompt.Label, 256);
            form.Add(new Label { Text = label.Length == 0 ? "Response" : label, TextType = TextType.Text, TextColor = Colors.White });
            var entry = new Entry { Text = "", IsPassword = true, MaxLength = 4096, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false, TextColor = Colors.White, BackgroundColor = Color.FromArgb("152238") };
            SemanticProperties.SetDescription(entry, label.Length == 0 ? "SSH authentication response" : label);
            form.Add(entry);
            return entry;
        }).ToArray();
        submit = new Button { Text = "Send responses", BackgroundColor = Color.FromArgb("256B83"), TextColor = Colors.White };
        submit.Clicked += (_, _) => {
            // Ignores clicks that arrive after submission or cancellation, so the result is set at
            // most once by this handler.
            if (closing || Volatile.Read(ref canceled) != 0 || lifetime.IsCancellationRequested) return;
            // The answers are copied before ClearEntries runs, because clearing first would submit
            // empty strings. A null Text becomes "".
            submitted = entries.Select(entry => entry.Text ?? "").ToArray(); closing = true; submit.IsEnabled = false; ClearEntries(); completion.TrySetResult(submitted);
        };
        var cancel = new Button { Text = "Cancel connection", BackgroundColor = Color.FromArgb("1B2D43"), TextColor = Colors.White };
        cancel.Clicked += (_, _) => { cancelAll(); Cancel(); };
        var buttons = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        buttons.Add(submit); buttons.Add(cancel, 1, 0);
        var content = new Grid { Padding = 16, MaximumWidthRequest = 760, RowSpacing = 12 };
        content.RowDefinitions = new RowDefinitionCollection { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) };
        content.Add(new ScrollView { Content = form });
        content.Add(buttons, 0, 1);
        Content = content;
    }
    public void Cancel()
    {
        // Uses the lifetime token when it caused the cancellation, and otherwise a fresh canceled
        // token. UI cleanup is dispatched. If Dispatch returns false or throws, dismissed is
        // completed directly so it does not wait on work that will not run.
        Interlocked.Exchange(ref canceled, 1); completion.TrySetCanceled(lifetime.IsCancellationRequested ? lifetime : new CancellationToken(canceled: true));
        try { if (!Dispatcher.Dispatch(async () => { try { closing = true; ClearEntries(); ClearSubmitted(); await FinishDismissalAsync(); } catch (Exception) { ClearSubmitted(); dismissed.TrySetResult(); } })) dismissed.TrySetResult(); } catch (Exception) { dismissed.TrySetResult(); }
    }
    public async Task<IReadOnlyList<string>> ShowAsync(INavigation owner)
    {
        if (shown) throw new InvalidOperationException("This SSH challenge was already shown.");
        shown = true; navigation = owner;
        // While ShowAsync is running, cancelling the lifetime runs Cancel. The registration is
        // disposed when the method exits.
        using var registration = lifetime.Register(Cancel); var delivered = false;
        try
        {
            lifetime.ThrowIfCancellationRequested(); if (Volatile.Read(ref canceled) != 0) throw new OperationCanceledException();
            // If Cancel fires during the push, its dispatched FinishDismissalAsync returns early
            // because pushing is set. The check on the next line therefore calls Cancel again once
            // the page is actually on the stack.
            pushing = true; await owner.PushModalAsync(this, false); pushing = false;
            if (lifetime.IsCancellationRequested || Volatile.Read(ref canceled) != 0) Cancel();
            // The page is popped and fully dismissed before any answers are returned.
            var result = await completion.Task; closing = true; await FinishDismissalAsync(); await Dismissal;
            // A cancellation that arrives during the pop still wins over answers that were already
            // submitted.
            lifetime.ThrowIfCancellationRequested(); if (Volatile.Read(ref canceled) != 0) throw new OperationCanceledException();
            // result is the same array as submitted. It is detached rather than cleared here so
            // the caller receives it intact.
            delivered = true; submitted = null; return result;
        }
        finally
        {
            // Runs on every exit. Answers are wiped unless they were handed to the caller.
            pushing = false; closing = true; ClearEntries(); if (!delivered) ClearSubmitted();
            // Window handlers stay attached while the page may still be shown, which lets a later
            // window stop or destroy still cancel.
            await FinishDismissalAsync(); if (dismissed.Task.IsCompleted) Unsubscribe();
        }
    }
    private async Task FinishDismissalAsync()
    {
        if (pushing || finishing) return;
        finishing = true;
        try
        {
            // Pops only when this page is topmost. If another modal covers it, dismissed stays
            // pending until OnDisappearing sees the page leave the stack.
            if (navigation?.ModalStack.LastOrDefault() == this) await navigation.PopModalAsync(false);
            if (navigation is null || !navigation.ModalStack.Contains(this)) { Unsubscribe(); dismissed.TrySetResult(); }
        }
        catch (Exception) { Interlocked.Exchange(ref canceled, 1); completion.TrySetCanceled(); ClearSubmitted(); Unsubscribe(); dismissed.TrySetResult(); }
        finally { finishing = false; }
    }
    /// <summary>
    /// Returning true consumes the back press. The page leaves only through the cancel path.
    /// </summary>
    protected override bool OnBackButtonPressed() { cancelAll(); Cancel(); return true; }
    protected override void OnAppearing()
    {
        // Detaching first avoids a double subscription when the page appears again, possibly in a
        // different window.
        base.OnAppearing(); Unsubscribe(); observedWindow = Window; if (observedWindow is not null) { observedWindow.Stopped += WindowStopped; observedWindow.Destroying += WindowDestroyed; }
        // A page that reappears after closing or cancellation starts dismissal again.
        if (closing || lifetime.IsCancellationRequested || Volatile.Read(ref canceled) != 0) Cancel();
    }
    protected override void OnDisappearing()
    {
        // Disappearing without closing is treated as the user abandoning the prompt, so the whole
        // connection is canceled.
        base.OnDisappearing(); if (!closing) { cancelAll(); Cancel(); } if (navigation is null || !navigation.ModalStack.Contains(this)) { Unsubscribe(); dismissed.TrySetResult(); }
    }
    private void WindowStopped(object? sender, EventArgs args) { cancelAll(); Cancel(); }
    /// <summary>
    /// Everything is completed synchronously here because dispatched cleanup may not run once the
    /// window is gone.
    /// </summary>
    private void WindowDestroyed(object? sender, EventArgs args) { cancelAll(); Cancel(); ClearEntries(); ClearSubmitted(); Unsubscribe(); dismissed.TrySetResult(); }
    private void Unsubscribe() { if (observedWindow is not null) { observedWindow.Stopped -= WindowStopped; observedWindow.Destroying -= WindowDestroyed; } observedWindow = null; }
    private void ClearEntries() { foreach (var entry in entries) try { entry.Text = ""; } catch (Exception) { } }
    /// <summary>
    /// Array.Clear removes the string references. It does not overwrite the characters of the
    /// strings themselves.
    /// </summary>
    private void ClearSubmitted() { var result = submitted; if (result is not null) Array.Clear(result); submitted = null; }
    /// <summary>
    /// Drops control, format, line separator and paragraph separator runes, and stops at maximum
    /// UTF-16 units without splitting a surrogate pair. For example, with maximum 3, "ab😀" keeps a
    /// and b (2 units), then the emoji needs 2 more units, and 4 &gt; 3, so the result is "ab".
    /// </summary>
    private static string Plain(string value, int maximum, bool lines = false)
    {
        var result = new StringBuilder(Math.Min(value.Length, maximum));
        foreach (var rune in value.EnumerateRunes())
        {
            // '\n' falls in the Control category, so it must be accepted here before the category
            // filter. It still counts toward maximum.
            if (lines && rune.Value == '\n') { if (result.Length == maximum) break; result.Append('\n'); continue; }
            var category = Rune.GetUnicodeCategory(rune);
            if (category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Control or UnicodeCategory.Format) continue;
            if (result.Length + rune.Utf16SequenceLength > maximum) break;
            result.Append(rune.ToString());
        }
        return result.ToString();
    }
}
