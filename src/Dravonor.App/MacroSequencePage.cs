/*
 * Provides a modal editor for a macro made of ordered command, delay and output-wait steps, and
 * hands the edited macro back through a task. Each step is held as a mutable Draft of raw strings
 * and shown as a button list plus an editor for the selected step. Each structural change rebuilds
 * the view through Render, and renderRevision lets handlers wired to older controls ignore
 * themselves. Save parses and validates the drafts and closes with the candidate, while cancel,
 * back, window stop, disappearing or lifetime cancellation close with null. ShowAsync may run
 * once; it pushes the page modally and awaits the completion that the close path resolves.
 */
using System.Globalization;
using System.Linq;
using Dravonor.Core;
using Colors = Microsoft.Maui.Graphics.Colors;
using Keyboard = Microsoft.Maui.Keyboard;
using LayoutOptions = Microsoft.Maui.Controls.LayoutOptions;

namespace Dravonor.App;

public sealed class MacroSequencePage : ContentPage
{
    /// <summary>
    /// Numbers steps from 1 and separates them with a blank line; any kind that is neither Command
    /// nor WaitForOutput is printed as a delay. For example, a Command "ls" followed by a Delay of
    /// 500 gives "1. Send command + Enter\nls\n\n2. Delay 500 ms".
    /// </summary>
    public static string FormatSteps(IEnumerable<MacroStep> steps) => string.Join(
        "\n\n", steps.Select((step, index) => step.Kind == MacroStepKind.Command
            ? $"{index + 1}. Send command + Enter\n{step.Command}"
            : step.Kind == MacroStepKind.WaitForOutput
                ? $"{index + 1}. Wait for literal output on all targets (timeout {step.DelayMilliseconds} ms)\n{step.Command}"
                : $"{index + 1}. Delay {step.DelayMilliseconds} ms"));

    private readonly CheckBox parameterized = new();
    private readonly Entry name = new() { Placeholder = "Macro name", MaxLength = 100, TextColor = Colors.White };
    /// <summary>
    /// Drafts in display order; selected is expected to be one of them or null, and Render repairs
    /// it when it is not.
    /// </summary>
    private readonly List<Draft> steps;
    private readonly VerticalStackLayout rows = new() { Spacing = 12 };
    private readonly Label error = new() { TextColor = Colors.OrangeRed };
    private readonly Editor preview = new() { TextColor = Colors.White, BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("081321"), IsReadOnly = true, IsVisible = false, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false };
    private readonly VerticalStackLayout editor = new() { Spacing = 8 };
    private readonly Label stepCount = new() { TextColor = Colors.LightSlateGray, FontSize = 12 };
    private Draft? selected;
    /// <summary>
    /// Bumped by Render and Clear; closures capture the value current when they were built and do
    /// nothing once it has moved on, because controls from an earlier render can still raise
    /// events.
    /// </summary>
    private long renderRevision;
    private readonly CancellationToken lifetime;
    /// <summary>
    /// Resolved through TrySetResult so only the first outcome counts; asynchronous continuations
    /// keep the awaiting ShowAsync from running inline inside the close path.
    /// </summary>
    private readonly TaskCompletionSource<Macro?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Guid id;
    private Macro? result;
    private INavigation? navigation;
    private Window? observedWindow;
    /// <summary>
    /// closing marks that a close has begun, pushing is true while PushModalAsync is pending,
    /// finishing guards against re-entering FinishCloseAsync, and shown makes the page single-use.
    /// </summary>
    private bool closing, pushing, finishing, shown;

    public MacroSequencePage(Macro? source, bool duplicate, CancellationToken lifetime)
    {
        this.lifetime = lifetime;
        // New and duplicated macros get a fresh id; editing in place keeps the source id.
        id = duplicate || source is null ? Guid.NewGuid() : source.Id;
        name.Text = source is null ? "" : $"{source.Name}{(duplicate ? " copy" : "")}";
        // Only a sequence macro contributes steps; any other source starts with an empty list,
        // though its name is still copied.
        steps = source?.IsSequence == true ? [.. source.Steps.Select(step => new Draft(step))] : [];
        parameterized.IsChecked = source?.IsSequence == true && source.Parameterized;
        Title = "Live-session macro sequence";
        BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("0B1423");
        var toolbar = new VerticalStackLayout { Spacing = 8 };
        toolbar.Add(new Label { Text = Title, TextColor = Colors.White, FontSize = 22 });
        toolbar.Add(new Label { Text = "Commands receive Enter. Enable parameters to substitute {{name}} tokens in commands only; output-wait markers always stay literal. Delays only wait for elapsed time; they do not detect shell readiness. Sequences run in existing MultiExec shells, not Run on hosts. Do not record passwords or other secrets here. Output waits match fresh literal PTY text from the preceding command on every target; echo can match and a match does not prove completion. ANSI escapes interrupt literal matching. Saving waits requires updated clients and portal (vault format 8).", TextColor = Colors.LightSlateGray });
        toolbar.Add(name);
        var parameterRow = new HorizontalStackLayout { Spacing = 6 };
        parameterRow.Add(parameterized);
        parameterRow.Add(new Label { Text = "Request parameters before running · updated clients required (vault format 9)", TextColor = Colors.LightSlateGray, VerticalOptions = LayoutOptions.Center });
        toolbar.Add(parameterRow);
        toolbar.Add(stepCount);
        var commands = new HorizontalStackLayout { Spacing = 6 };
        // New steps start empty: a command with no text, a delay of 1000 ms, and an output wait
        // with a 10000 ms timeout.
        commands.Add(Button("+ Command", () => Add(new MacroStep(MacroStepKind.Command, "", 0))));
        commands.Add(Button("+ Delay", () => Add(new MacroStep(MacroStepKind.Delay, "", 1000))));
        commands.Add(Button("+ Output wait", () => Add(new MacroStep(MacroStepKind.WaitForOutput, "", 10000))));
        commands.Add(Button("Preview all steps", () =>
        {
            // Parses every draft through ReadCandidate and swaps the detail area from editor to
            // the read-only preview; a parse or validation failure shows its message instead.
            try { preview.Text = FormatSteps(ReadCandidate().Steps); preview.IsVisible = true; editor.IsVisible = false; error.Text = ""; }
            catch (ArgumentException exception) { error.Text = exception.Message; }
        }));
        commands.Add(Button("Edit selected step", () => { preview.IsVisible = false; editor.IsVisible = true; }));
        toolbar.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = commands });
        var save = new Button { Text = "Save sequence" };
        save.Clicked += async (_, _) =>
        {
            // Ignores a save once a close has started or the lifetime token is cancelled.
            if (closing || lifetime.IsCancellationRequested) return;
            try
            {
                if (string.IsNullOrWhiteSpace(name.Text)) throw new ArgumentException("Enter a macro name.");
                var candidate = ReadCandidate();
                (Workspace.Empty with { Macros = [candidate] }).Validate();
                await CloseAsync(candidate);
            }
            catch (ArgumentException exception) { error.Text = exception.Message; }
        };
        var cancel = new Button { Text = "Cancel" };
        cancel.Clicked += async (_, _) => await CloseAsync(null);
        StyleButton(save); StyleButton(cancel);
        var errorFooter = new Grid { ColumnSpacing = 8, RowSpacing = 4, ColumnDefinitions = [new(GridLength.Star), new(GridLength.Auto)], RowDefinitions = [new(GridLength.Auto), new(GridLength.Auto)] };
        errorFooter.Add(error);
        errorFooter.SetColumnSpan(error, 2);
        errorFooter.Add(save, 0, 1);
        errorFooter.Add(cancel, 1, 1);
        var browser = new Grid { ColumnSpacing = 12, RowSpacing = 8 };
        var rowsView = new ScrollView { Content = rows };
        var detail = new Grid();
        detail.Add(new ScrollView { Content = editor });
        detail.Add(preview);
        browser.Add(rowsView);
        browser.Add(detail, 1, 0);
        bool? wideLayout = null;
        // Switches layout at a width of 760: wide puts a 260-unit list column beside the detail,
        // and narrow stacks the list (1*) above the detail (2*). wideLayout skips rebuilding the
        // definitions when the mode has not changed.
        browser.SizeChanged += (_, _) =>
        {
            var wide = browser.Width >= 760;
            if (wideLayout == wide) return;
            wideLayout = wide;
            browser.ColumnDefinitions.Clear();
            browser.RowDefinitions.Clear();
            browser.ColumnDefinitions.Add(new(wide ? new GridLength(260) : GridLength.Star));
            browser.RowDefinitions.Add(new(GridLength.Star));
            if (wide) browser.ColumnDefinitions.Add(new(GridLength.Star));
            else browser.RowDefinitions.Add(new(new GridLength(2, GridUnitType.Star)));
            Microsoft.Maui.Controls.Grid.SetColumn(detail, wide ? 1 : 0);
            Microsoft.Maui.Controls.Grid.SetRow(detail, wide ? 0 : 1);
        };
        var grid = new Grid { Padding = 16, RowSpacing = 10, RowDefinitions = [new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto)] };
        grid.Add(toolbar);
        grid.Add(browser, 0, 1);
        grid.Add(errorFooter, 0, 2);
        Content = grid;
        Render();
    }

    private Button Button(string text, Action action)
    {
        var button = new Button { Text = text };
        StyleButton(button);
        // All buttons made here stop acting once the page is closing or the lifetime is cancelled.
        button.Clicked += (_, _) => { if (!closing && !lifetime.IsCancellationRequested) action(); };
        return button;
    }

    private static void StyleButton(Button button)
    {
        button.FontSize = 13;
        button.MinimumHeightRequest = 34;
        button.Padding = new Thickness(10, 6);
        button.TextColor = Colors.White;
        button.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("1E293B");
    }

    private void Add(MacroStep step)
    {
        // The count is checked before the step is added, so the list never grows past
        // MacroSequence.MaximumSteps.
        if (steps.Count >= MacroSequence.MaximumSteps) { error.Text = "A sequence supports at most 64 steps."; return; }
        selected = new Draft(step);
        steps.Add(selected);
        Render();
    }

    private void Render()
    {
        // Captured by every handler created in this pass.
        var revision = ++renderRevision;
        rows.Clear();
        editor.Clear();
        preview.Text = "";
        preview.IsVisible = false;
        editor.IsVisible = true;
        // Falls back to the first step, or to null when the list is empty.
        if (selected is null || !steps.Contains(selected)) selected = steps.FirstOrDefault();
        stepCount.Text = $"{steps.Count} / 64 steps · saving never executes a sequence";
        for (var i = 0; i < steps.Count; i++)
        {
            var draft = steps[i];
            var button = Button(StepLabel(i, draft), () =>
            {
                // A button from an older render, or for a draft that was removed, is ignored.
                if (revision != renderRevision || !steps.Contains(draft)) return;
                selected = draft;
                Render();
            });
            button.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(selected == draft ? "155E75" : "1E293B");
            button.LineBreakMode = LineBreakMode.TailTruncation;
            button.FontAttributes = selected == draft ? FontAttributes.Bold : FontAttributes.None;
            rows.Add(button);
        }
        var current = selected;
        if (current is null)
        {
            editor.Add(new Label { Text = "Add a command, delay or output wait to begin.", TextColor = Colors.LightSlateGray });
            return;
        }
        var index = steps.IndexOf(current);
        editor.Add(new Label { Text = $"Step {index + 1} · {KindLabel(current.Kind)}", TextColor = Colors.White, FontAttributes = FontAttributes.Bold });
        editor.Add(new Label { Text = current.Kind == MacroStepKind.Command ? "Command; Enter is appended. With parameters enabled, use {{name}} for a simple nonsecret token." : current.Kind == MacroStepKind.Delay ? "Elapsed time only · enter 1–30,000 milliseconds." : "Must immediately follow a command. Match 1–256 literal characters on every target; matching does not prove completion.", TextColor = Colors.LightSlateGray });
        // Delays are edited as text in a five-character numeric Entry; commands and waits use a
        // multi-line Editor, with waits capped at 256 characters.
        InputView input = current.Kind == MacroStepKind.Delay
            ? new Entry { Text = current.Text, Keyboard = Keyboard.Numeric, MaxLength = 5, TextColor = Colors.White }
            : new Editor { Text = current.Text, HeightRequest = 180, MaxLength = current.Kind == MacroStepKind.WaitForOutput ? 256 : MacroSequence.MaximumCommandCharacters, TextColor = Colors.White, BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("081321"), IsSpellCheckEnabled = false, IsTextPredictionEnabled = false };
        input.TextChanged += (_, _) =>
        {
            if (closing || lifetime.IsCancellationRequested || revision != renderRevision) return;
            // Edits update the draft in place and relabel only its own button instead of calling
            // Render, which would rebuild this input control; any shown preview is discarded
            // because it is now out of date.
            current.Text = input.Text ?? "";
            // Relies on rows holding one button per step in the same order as steps.
            if (rows.Children.ElementAtOrDefault(index) is Button tab) tab.Text = StepLabel(index, current);
            preview.Text = "";
            preview.IsVisible = false;
        };
        editor.Add(input);
        if (current.Kind == MacroStepKind.WaitForOutput)
        {
            editor.Add(new Label { Text = "Timeout (1–30,000 milliseconds)", TextColor = Colors.White });
            var timeout = new Entry { Text = current.Timeout, Keyboard = Keyboard.Numeric, MaxLength = 5, TextColor = Colors.White };
            timeout.TextChanged += (_, _) => { if (closing || lifetime.IsCancellationRequested || revision != renderRevision) return; current.Timeout = timeout.Text ?? ""; preview.Text = ""; preview.IsVisible = false; };
            editor.Add(timeout);
        }
        var actions = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap };
        // Moves are also guarded by revision, since current belongs to this render.
        var up = Button("↑ Move up", () => { if (revision == renderRevision) Move(current, -1); });
        up.IsEnabled = index > 0;
        var down = Button("↓ Move down", () => { if (revision == renderRevision) Move(current, 1); });
        down.IsEnabled = index < steps.Count - 1;
        actions.Add(up);
        actions.Add(down);
        actions.Add(Button("Duplicate step", () =>
        {
            if (revision != renderRevision) return;
            if (steps.Count >= MacroSequence.MaximumSteps) { error.Text = "A sequence supports at most 64 steps."; return; }
            // The copy takes the raw Text and Timeout strings, overwriting the blank command and
            // zero delay the Draft was seeded with, and is inserted right after the original.
            selected = new Draft(new MacroStep(current.Kind, "", 0)) { Text = current.Text, Timeout = current.Timeout };
            steps.Insert(index + 1, selected);
            Render();
        }));
        // After removal, the step now at the same index is selected, or the new last one. For
        // example, removing index 2 of three steps selects Math.Min(2, 1) = 1; removing the only
        // step leaves null.
        actions.Add(Button("Remove step", () => { if (revision != renderRevision) return; steps.Remove(current); selected = steps.ElementAtOrDefault(Math.Min(index, steps.Count - 1)); Render(); }));
        editor.Add(actions);
    }

    /// <summary>
    /// Shows at most 80 characters of text with line breaks flattened to spaces; for a delay the
    /// text is its millisecond value.
    /// </summary>
    private static string StepLabel(int index, Draft draft) => $"{index + 1}. {KindLabel(draft.Kind)} · {draft.Text[..Math.Min(80, draft.Text.Length)].Replace('\r', ' ').Replace('\n', ' ')}";

    private static string KindLabel(MacroStepKind kind) => kind == MacroStepKind.WaitForOutput ? "Output wait" : kind == MacroStepKind.Command ? "Command" : "Delay";

    /// <summary>
    /// Swaps the draft with its neighbour in the given direction; a draft no longer listed or a
    /// move past either end is ignored.
    /// </summary>
    private void Move(Draft draft, int direction)
    {
        var index = steps.IndexOf(draft);
        var target = index + direction;
        if (index < 0 || target < 0 || target >= steps.Count) return;
        (steps[index], steps[target]) = (steps[target], steps[index]);
        Render();
    }

    private Macro ReadCandidate()
    {
        // The name is trimmed. The value from GetParameters is discarded, so the call matters only
        // for what it checks or throws before the candidate is returned.
        var candidate = new Macro(id, name.Text?.Trim() ?? "", "", false) { Steps = ReadSteps(), Parameterized = parameterized.IsChecked };
        MacroSequenceTemplate.GetParameters(candidate);
        return candidate;
    }

    private MacroStep[] ReadSteps()
    {
        var values = steps.Select(step =>
        {
            if (step.Kind == MacroStepKind.Command) return new MacroStep(MacroStepKind.Command, step.Text, 0);
            if (step.Kind == MacroStepKind.WaitForOutput)
                return new MacroStep(MacroStepKind.WaitForOutput, step.Text, int.TryParse(step.Timeout, NumberStyles.None, CultureInfo.InvariantCulture, out var timeout) ? timeout : 0);
            // Unlike a timeout, an unparsable delay such as "1,000" or " 500" throws here with its
            // own message.
            if (!int.TryParse(step.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var delay))
                throw new ArgumentException("Enter delay durations as whole milliseconds.");
            return new MacroStep(MacroStepKind.Delay, "", delay);
        }).ToArray();
        MacroSequence.ValidateSteps(values);
        return values;
    }

    private void Clear()
    {
        // Bumping the revision makes handlers on the controls being discarded do nothing.
        renderRevision++;
        selected = null;
        editor.Clear();
        stepCount.Text = "";
        name.Text = "";
        steps.Clear();
        rows.Clear();
        preview.Text = "";
        error.Text = "";
    }

    /// <summary>
    /// The first call fixes the result and later calls keep it, but a cancelled lifetime always
    /// forces null. While the push is still pending, the pop is left to ShowAsync, which calls back
    /// here once PushModalAsync returns.
    /// </summary>
    private async Task CloseAsync(Macro? value)
    {
        if (!closing)
        {
            closing = true;
            result = value;
        }
        if (lifetime.IsCancellationRequested) result = null;
        Clear();
        if (!pushing) await FinishCloseAsync();
    }

    private async Task FinishCloseAsync()
    {
        if (finishing) return;
        finishing = true;
        try
        {
            // Pops only when this page is on top of the modal stack; if popping throws, the macro
            // is discarded and the caller receives null.
            if (navigation?.ModalStack.LastOrDefault() == this) await navigation.PopModalAsync();
        }
        catch (Exception)
        {
            result = null;
        }
        finally
        {
            finishing = false;
            // Runs whether or not the pop succeeded, so ShowAsync is never left waiting after a
            // finished close.
            completion.TrySetResult(lifetime.IsCancellationRequested ? null : result);
            result = null;
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true suppresses the default back navigation; the close path pops the page
        // itself.
        _ = CloseAsync(null);
        return true;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Drops any earlier window subscription before subscribing to the current window, so
        // handlers are never attached twice.
        Unsubscribe();
        observedWindow = Window;
        if (observedWindow is not null)
        {
            observedWindow.Stopped += WindowStopped;
            observedWindow.Destroying += WindowStopped;
        }
        if (closing || lifetime.IsCancellationRequested)
            Dispatcher.Dispatch(async () => await CloseAsync(null));
    }

    /// <summary>
    /// Clearing result first means a stopped or destroyed window always completes with null.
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

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Unsubscribe();
        Clear();
        closing = true;
        // When the page leaves any other way than through FinishCloseAsync, the caller receives
        // null; during a normal pop, FinishCloseAsync sets the result itself.
        if (!finishing)
        {
            result = null;
            completion.TrySetResult(null);
        }
    }

    public async Task<Macro?> ShowAsync(INavigation owner)
    {
        // The shown flag is set before any awaiting, so a second call fails even while the first
        // is still in progress.
        if (shown) throw new InvalidOperationException("This sequence editor was already shown.");
        shown = true;
        if (lifetime.IsCancellationRequested)
        {
            Clear();
            return null;
        }
        navigation = owner;
        pushing = true;
        // Cancelling the lifetime dispatches a null close onto the page's dispatcher; the
        // registration is disposed when ShowAsync returns.
        using var cancellation = lifetime.Register(() => Dispatcher.Dispatch(async () => { result = null; await CloseAsync(null); }));
        try
        {
            await owner.PushModalAsync(this);
            pushing = false;
            // Handles a close that was requested while the push was still pending.
            if (closing || lifetime.IsCancellationRequested) await CloseAsync(null);
            return await completion.Task;
        }
        finally
        {
            // Whatever the outcome, the page is left closed, cleared and detached from its window.
            pushing = false;
            closing = true;
            result = null;
            Clear();
            Unsubscribe();
        }
    }

    /// <summary>
    /// Holds the editable strings for one step with a fixed Kind. Text carries the command or
    /// marker text, or for a delay its milliseconds; Timeout is read back only for output waits.
    /// </summary>
    private sealed class Draft(MacroStep step)
    {
        public MacroStepKind Kind { get; } = step.Kind;
        public string Timeout { get; set; } = step.DelayMilliseconds.ToString(CultureInfo.InvariantCulture);
        public string Text { get; set; } = step.Kind == MacroStepKind.Delay ? step.DelayMilliseconds.ToString(CultureInfo.InvariantCulture) : step.Command;
    }
}
