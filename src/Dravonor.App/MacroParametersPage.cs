/*
 * A modal page collects values for a macro's named parameters and shows a read-only preview of
 * either the raw template or the resolved plan. It returns the resolved result to whoever awaits
 * ShowAsync or ShowSequenceAsync. A single-command macro renders through MacroTemplate to a
 * string, and a sequence macro resolves through MacroSequenceTemplate to a ResolvedMacroSequence.
 * ShowCoreAsync pushes the page and awaits a TaskCompletionSource, which FinishCloseAsync or
 * OnDisappearing completes at most once. The closing, pushing and finishing flags coordinate
 * confirm, cancel, back, window stop and lifetime cancellation so that the first close decides the
 * result.
 */
using System.Linq;
using Dravonor.Core;
using Microsoft.Maui.Graphics;

namespace Dravonor.App;

public sealed class MacroParametersPage : ContentPage
{
    /// <summary>
    /// Asynchronous continuations keep the caller awaiting in ShowCoreAsync from running inline
    /// inside TrySetResult, which is called from FinishCloseAsync's finally block or from
    /// OnDisappearing.
    /// </summary>
    private readonly TaskCompletionSource<object?> completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationToken lifetime;
    /// <summary>
    /// Keyed by parameter name with ordinal comparison; Add throws ArgumentException if the
    /// parameter list repeats a name.
    /// </summary>
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    private readonly Label error = new() { TextColor = Colors.OrangeRed };
    private readonly Editor templateLabel;
    private readonly Label previewHeading = new()
    {
        Text = "Template",
        TextColor = Colors.White
    };
    /// <summary>
    /// Unresolved text shown whenever no preview is current; for a sequence it is only the
    /// formatted steps, and Resolve works from the sequence itself.
    /// </summary>
    private string template;
    /// <summary>
    /// Non-null only for sequence macros, and holds a copy with its own Steps array; its presence
    /// selects the sequence path in Resolve and in the button text.
    /// </summary>
    private Macro? sequence;
    /// <summary>
    /// Holds the value chosen by the first close until the completion is set, then is cleared.
    /// </summary>
    private object? result;
    private INavigation? navigation;
    private Window? observedWindow;
    /// <summary>
    /// Set by the first CloseAsync and never reset, so later UI events and closes become no-ops for
    /// the result.
    /// </summary>
    private bool closing;
    /// <summary>
    /// True while PushModalAsync is pending; CloseAsync then defers the pop, and ShowCoreAsync
    /// finishes the close once the push returns.
    /// </summary>
    private bool pushing;
    /// <summary>
    /// Guards against re-entering FinishCloseAsync and tells OnDisappearing that the pop is
    /// intentional, so it leaves the completion to FinishCloseAsync.
    /// </summary>
    private bool finishing;
    /// <summary>
    /// Enforces single use: a second ShowCoreAsync throws.
    /// </summary>
    private bool shown;

    public MacroParametersPage(Macro macro, CancellationToken lifetime)
    {
        this.lifetime = lifetime;
        this.sequence = macro.IsSequence
            ? macro with { Steps = macro.Steps.ToArray() }
            : null;
        template = sequence is null ? macro.Command : MacroSequencePage.FormatSteps(sequence.Steps);
        Title = $"Parameters · {macro.Name}";
        BackgroundColor = Color.FromArgb("0B1423");
        var form = new VerticalStackLayout { Spacing = 10 };
        form.Add(new Label { Text = Title, TextColor = Colors.White, FontSize = 22 });
        form.Add(new Label
        {
            Text = "Enter simple tokens: letters, digits and _ . / : @ % + = , - only. No spaces, shell syntax or secrets. Values are inserted literally, without shell quoting. You will review the resolved plan before execution. Sequence parameters apply only to commands; output-wait markers stay literal.",
            TextColor = Colors.LightSlateGray
        });
        templateLabel = new Editor
        {
            Text = template,
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("081321"),
            IsReadOnly = true,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false
        };
        var panel = new VerticalStackLayout { Spacing = 8 };
        var names = sequence is null
            ? MacroTemplate.GetParameters(template)
            : MacroSequenceTemplate.GetParameters(sequence);
        foreach (var name in names)
        {
            var entry = new Entry
            {
                Placeholder = name,
                MaxLength = MacroTemplate.MaximumValueCharacters,
                IsSpellCheckEnabled = false,
                IsTextPredictionEnabled = false,
                TextColor = Colors.White
            };
            entries.Add(name, entry);
            // Any edit invalidates a preview, so the text reverts to the raw template rather than
            // leaving a stale resolved plan on screen.
            entry.TextChanged += (_, _) =>
            {
                if (closing || lifetime.IsCancellationRequested)
                    return;
                templateLabel.Text = template;
                previewHeading.Text = "Template · values changed; preview again";
            };
            panel.Add(new Label { Text = name, TextColor = Colors.White });
            panel.Add(entry);
        }

        var preview = new Button
        {
            Text = sequence is null ? "Preview resolved command" : "Preview resolved sequence"
        };
        // Resolve reports invalid values as ArgumentException; the message is shown and the page
        // stays open.
        preview.Clicked += (_, _) =>
        {
            if (closing || lifetime.IsCancellationRequested)
                return;
            try
            {
                var resolved = Resolve();
                templateLabel.Text = resolved is ResolvedMacroSequence resolvedSequence
                    ? MacroSequencePage.FormatSteps(resolvedSequence.Steps)
                    : (string)resolved;
                previewHeading.Text = "Resolved plan · not executed";
                error.Text = "";
            }
            catch (ArgumentException ex)
            {
                error.Text = ex.Message;
            }
        };
        var confirm = new Button { Text = "Continue to review" };
        // Resolve runs before CloseAsync, so invalid input shows an error instead of closing the
        // page.
        confirm.Clicked += async (_, _) =>
        {
            if (closing || lifetime.IsCancellationRequested)
                return;
            try { await CloseAsync(Resolve()); }
            catch (ArgumentException ex) { error.Text = ex.Message; }
        };
        var cancel = new Button { Text = "Cancel" };
        cancel.Clicked += async (_, _) => await CloseAsync(null);
        foreach (var command in new[] { preview, confirm, cancel })
        {
            command.FontSize = 13;
            command.Padding = new Thickness(10, 6);
            command.TextColor = Colors.White;
            command.BackgroundColor = Color.FromArgb("1E293B");
        }
        panel.Add(preview);
        var panes = new Grid { ColumnSpacing = 12, RowSpacing = 8 };
        var formScroll = new ScrollView { Content = panel };
        var outputPane = new Grid { RowSpacing = 6 };
        outputPane.RowDefinitions = new RowDefinitionCollection
        {
            new RowDefinition(GridLength.Auto),
            new RowDefinition(GridLength.Star)
        };
        outputPane.Add(previewHeading);
        outputPane.Add(templateLabel, column: 0, row: 1);
        panes.Add(formScroll);
        panes.Add(outputPane, column: 1, row: 0);
        bool? wideLayout = null;
        // With a width of 900 the panes sit side by side in two columns; at 600 they stack in two
        // rows. wideLayout rebuilds the definitions only when the width crosses 760.
        panes.SizeChanged += (_, _) =>
        {
            var wide = panes.Width >= 760;
            if (wideLayout == wide) return;
            wideLayout = wide;
            panes.ColumnDefinitions.Clear();
            panes.RowDefinitions.Clear();
            panes.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            panes.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            if (wide) panes.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            else panes.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            Grid.SetColumn(outputPane, wide ? 1 : 0);
            Grid.SetRow(outputPane, wide ? 0 : 1);
        };
        var actions = new Grid { ColumnSpacing = 8 };
        actions.RowDefinitions = new RowDefinitionCollection
        {
            new RowDefinition(GridLength.Auto),
            new RowDefinition(GridLength.Auto)
        };
        actions.ColumnDefinitions = new ColumnDefinitionCollection
        {
            new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(GridLength.Auto)
        };
        actions.Add(error);
        Grid.SetColumnSpan(error, 2);
        actions.Add(confirm, 0, 1);
        actions.Add(cancel, 1, 1);
        var root = new Grid { Padding = 16, RowSpacing = 10 };
        root.RowDefinitions = new RowDefinitionCollection
        {
            new RowDefinition(GridLength.Auto),
            new RowDefinition(GridLength.Star),
            new RowDefinition(GridLength.Auto)
        };
        root.Add(form);
        root.Add(panes, row: 1);
        root.Add(actions, row: 2);
        Content = root;
    }

    private object Resolve()
    {
        // An entry with null Text is passed as an empty string.
        var parameters = entries.ToDictionary(
            item => item.Key, item => item.Value.Text ?? "", StringComparer.Ordinal);
        return sequence is null
            ? MacroTemplate.Render(template, parameters)
            : MacroSequenceTemplate.Resolve(sequence, parameters);
    }
    private void Clear()
    {
        foreach (var entry in entries.Values)
            entry.Text = "";
        sequence = null;
        template = "";
        templateLabel.Text = "";
        previewHeading.Text = "";
        error.Text = "";
    }
    /// <summary>
    /// Only the first call fixes the result; cancellation overrides it to null. Clear runs on every
    /// call, so entered values are wiped even while a push is still pending.
    /// </summary>
    private async Task CloseAsync(object? value)
    {
        if (!closing)
        {
            closing = true;
            result = value;
        }
        if (lifetime.IsCancellationRequested)
            result = null;
        Clear();
        if (!pushing)
            await FinishCloseAsync();
    }

    private async Task FinishCloseAsync()
    {
        if (finishing)
            return;
        finishing = true;
        try
        {
            // Pops only when this page is on top of the modal stack, so another modal is never
            // popped; a failed pop drops the result.
            if (navigation?.ModalStack.LastOrDefault() == this)
                await navigation.PopModalAsync();
        }
        catch (Exception)
        {
            result = null;
        }
        finally
        {
            finishing = false;
            // The lifetime is checked again here, so a cancellation that arrives during the pop
            // still yields null.
            completion.TrySetResult(lifetime.IsCancellationRequested ? null : result);
            result = null;
        }
    }
    protected override bool OnBackButtonPressed()
    {
        // Returning true suppresses the default back navigation; the page closes itself with a
        // null result instead.
        _ = CloseAsync(null);
        return true;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Unsubscribe();
        observedWindow = Window;
        if (observedWindow is not null)
        {
            observedWindow.Stopped += WindowStopped;
            observedWindow.Destroying += WindowStopped;
        }
        // A close or cancellation that happened before the page appeared is replayed on the
        // dispatcher so the page does not linger.
        if (closing || lifetime.IsCancellationRequested)
            Dispatcher.Dispatch(async () => await CloseAsync(null));
    }

    private async void WindowStopped(object? sender, EventArgs args)
    {
        // A stop after confirm keeps the confirmed plan: the first close decides the result.
        if (!closing) result = null;
        await CloseAsync(null);
    }
    /// <summary>
    /// Detaches from the window recorded by OnAppearing so handlers never pile up across repeated
    /// appearances.
    /// </summary>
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
    /// Leaving by any route other than FinishCloseAsync completes with null; while finishing is
    /// true, FinishCloseAsync's finally block sets the result instead.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Unsubscribe();
        Clear();
        closing = true;
        if (!finishing)
        {
            result = null;
            completion.TrySetResult(null);
        }
    }
    public async Task<string?> ShowAsync(INavigation owner) =>
        (string?)await ShowCoreAsync(owner);
    public async Task<ResolvedMacroSequence?> ShowSequenceAsync(INavigation owner) =>
        (ResolvedMacroSequence?)await ShowCoreAsync(owner);
    /// <summary>
    /// If the lifetime is already cancelled, the method returns null without pushing the page.
    /// </summary>
    private async Task<object?> ShowCoreAsync(INavigation owner)
    {
        if (shown)
            throw new InvalidOperationException("This parameter dialog was already shown.");
        shown = true;
        if (lifetime.IsCancellationRequested)
        {
            Clear();
            return null;
        }
        navigation = owner;
        pushing = true;
        // The cancellation callback may run off the UI thread, so it dispatches the close;
        // disposing the registration when the method ends stops late cancellations from firing.
        using var shutdown = lifetime.Register(() => Dispatcher.Dispatch(async () =>
        {
            result = null;
            await CloseAsync(null);
        }));
        try
        {
            await owner.PushModalAsync(this);
            pushing = false;
            // Handles a close requested while the push was pending, which CloseAsync deferred
            // because pushing was true.
            if (closing || lifetime.IsCancellationRequested)
                await CloseAsync(null);
            return await completion.Task;
        }
        finally
        {
            pushing = false;
            closing = true;
            result = null;
            Clear();
            Unsubscribe();
        }
    }
}
