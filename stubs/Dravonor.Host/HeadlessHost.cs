// Stands in for a MAUI platform's screen and input. It starts the app as a platform head does
// (dispatcher, Essentials, MauiProgram.CreateMauiApp, IApplication.CreateWindow), shows the top page
// as text with its controls numbered, and acts on them for typed commands. An open alert, action
// sheet or prompt takes the next line as its answer.
using System.Collections.Concurrent;
using System.Text;
using Dravonor.App;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

namespace Dravonor.Headless;

public sealed class HeadlessHost(string statePath)
{
    private sealed record Dialog(string Text, Func<string, bool> Answer);

    private const string Commands = "click N, set N TEXT, enter N, check N, pick N I, back, wait MS, show, quit";
    private readonly UiThread ui = new();
    private readonly List<VisualElement> controls = [];
    private readonly ConcurrentQueue<string> failures = new();
    private MauiContext? context;
    private Window? window;
    private volatile Dialog? dialog;

    public bool Quit { get; private set; }

    /// <summary>Builds the app and its window on the UI thread and returns the first screen.</summary>
    public string Start()
    {
        ui.Unhandled += error => failures.Enqueue($"! {error.GetType().Name}: {error.Message}");
        DispatcherProvider.SetCurrent(ui);
        new HostState(statePath).Install();
        ui.Invoke(() =>
        {
            var app = MauiProgram.CreateMauiApp();
            // The platform's dialog service: MAUI looks these delegates up in the window's MauiContext.
            var dialogs = new Dictionary<string, object>
            {
                ["Microsoft.Maui.Controls.DisplayAlert"] = new Func<Page, AlertArguments, Task<bool>>(Alert),
                ["Microsoft.Maui.Controls.DisplayActionSheet"] = new Func<Page, ActionSheetArguments, Task<string>>(ActionSheet),
                ["Microsoft.Maui.Controls.DisplayPrompt"] = new Func<Page, PromptArguments, Task<string>>(Prompt),
            };
            context = new MauiContext(new PlatformServices(app.Services, dialogs, Attach));
            var application = app.Services.GetRequiredService<IApplication>();
            Attach(application);
            window = (Window)application.CreateWindow(new ActivationState(context));
            window.ModalPushing += (_, pushing) => Attach(pushing.Modal);
            Attach(window);
            ((IWindow)window).Created();
            ((IWindow)window).Activated();
            return 0;
        });
        Settle(0);
        return Screen(null);
    }

    /// <summary>Runs one command line (or answers the open dialog) and returns the screen after it.</summary>
    public string Execute(string line)
    {
        string? note = null;
        if (dialog is { } open)
        {
            if (!ui.Invoke(() => open.Answer(line.Trim()))) note = "? answer the dialog";
        }
        else if (line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries) is ["wait", var time])
        {
            if (int.TryParse(time, out var milliseconds)) Settle(milliseconds); else note = "? wait MS";
        }
        else note = ui.Invoke(() => Run(line.Trim()));
        Settle(0);
        return Screen(note);
    }

    private void Attach(IElement element)
    {
        if (element.Handler is not null) return;
        IElementHandler handler = element switch
        {
            IStackNavigationView => new NavigationStandIn(),
            IView => new ViewStandIn(),
            _ => new ElementStandIn(),
        };
        handler.SetMauiContext(context!);
        handler.SetVirtualView(element);
        if (element is Window { Page: { } page }) Attach(page);
        if (element is IPageContainer<Page> { CurrentPage: { } current }) Attach(current);
    }

    /// <summary>Waits at least the given time, then until the UI thread is idle or a dialog opens.</summary>
    private void Settle(int milliseconds)
    {
        var start = Environment.TickCount64;
        var quiet = 0;
        while (dialog is null && Environment.TickCount64 - start < milliseconds + 10_000)
        {
            quiet = ui.IsIdle ? quiet + 1 : 0;
            if (quiet >= 3 && Environment.TickCount64 - start >= milliseconds) return;
            Thread.Sleep(5);
        }
    }

    private string Screen(string? note)
    {
        var text = new StringBuilder();
        while (failures.TryDequeue(out var failure)) text.AppendLine(failure);
        if (note is not null) text.AppendLine(note);
        return text.Append(dialog is { } open ? open.Text : ui.Invoke(Render)).ToString();
    }

    private string Render()
    {
        controls.Clear();
        var page = window!.Navigation.ModalStack.LastOrDefault() ?? window.Page!;
        while (page is IPageContainer<Page> { CurrentPage: { } inner }) page = inner;
        var text = new StringBuilder($"== {page.Title} ==\n");
        Render(page, text);
        return text.ToString().TrimEnd();
    }

    private void Render(IVisualTreeElement parent, StringBuilder text)
    {
        foreach (var child in parent.GetVisualChildren())
        {
            if (child is VisualElement { IsVisible: false }) continue;
            var line = child switch
            {
                Label label => label.FormattedText?.ToString() ?? label.Text,
                Button button => Number(button, button.Text),
                Entry { IsPassword: true } entry => Number(entry, $"{entry.Placeholder}: {new string('*', entry.Text?.Length ?? 0)}"),
                InputView input => Number(input, $"{input.Placeholder}{(input.IsReadOnly ? " (read-only)" : "")}".TrimStart() + ": " + input.Text),
                CheckBox box => Number(box, box.IsChecked ? "[x]" : "[ ]"),
                Switch toggle => Number(toggle, toggle.IsToggled ? "[on]" : "[off]"),
                Picker picker => Number(picker, $"{picker.Title} (selected {picker.SelectedIndex}): " + string.Join(" | ", picker.Items.Select((item, index) => $"{index} {item}"))),
                _ => null,
            };
            if (!string.IsNullOrEmpty(line)) text.AppendLine(line);
            Render(child, text);
        }
    }

    private string Number(VisualElement control, string text)
    {
        controls.Add(control);
        return $"[{controls.Count}] {text}" + (control.IsEnabled ? "" : " (disabled)");
    }

    private string? Run(string line)
    {
        var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return null;
        var control = words.Length > 1 && int.TryParse(words[1], out var number) && number >= 1 && number <= controls.Count ? controls[number - 1] : null;
        if (control is { IsEnabled: false }) return $"? [{words[1]}] is disabled";
        switch (words[0], control)
        {
            case ("click", Button button): ((IButton)button).Clicked(); break;
            case ("set", InputView { IsReadOnly: false } input): input.Text = words.Length > 2 ? words[2].Replace("\\n", "\n") : ""; break;
            case ("enter", Entry entry): ((IEntry)entry).Completed(); break;
            case ("enter", Editor editor): ((IEditor)editor).Completed(); break;
            case ("enter", SearchBar bar): ((ISearchBar)bar).SearchButtonPressed(); break;
            case ("check", CheckBox box): box.IsChecked = !box.IsChecked; break;
            case ("check", Switch toggle): toggle.IsToggled = !toggle.IsToggled; break;
            case ("pick", Picker picker) when words.Length > 2 && int.TryParse(words[2], out var index) && index >= -1 && index < picker.Items.Count:
                picker.SelectedIndex = index; break;
            case ("back", _) when words.Length == 1:
                // As on Android: the top page may handle back; otherwise a modal page closes.
                if (!((IWindow)window!).BackButtonClicked() && window.Navigation.ModalStack.Count > 0) _ = window.Navigation.PopModalAsync();
                break;
            case ("show", _) when words.Length == 1: break;
            case ("quit", _) when words.Length == 1:
                // As when a platform closes the window: the app's lifecycle handlers run.
                Quit = true;
                ((IWindow)window!).Deactivated();
                ((IWindow)window).Stopped();
                ((IWindow)window).Destroying();
                break;
            default: return $"? {line}: not a command for that control ({Commands})";
        }
        return null;
    }

    private Task<T> Ask<T>(string text, Func<string, (bool Valid, T Value)> answer)
    {
        var result = new TaskCompletionSource<T>();
        dialog = new Dialog(text, line =>
        {
            var (valid, value) = answer(line);
            if (!valid) return false;
            dialog = null;
            result.SetResult(value);
            return true;
        });
        return result.Task;
    }

    private static bool Is(string line, string word, string? button) =>
        line.Equals(word, StringComparison.OrdinalIgnoreCase) || line.Equals(button, StringComparison.OrdinalIgnoreCase);

    private Task<bool> Alert(Page page, AlertArguments alert) =>
        Ask($"ALERT {alert.Title}: {alert.Message} [{alert.Accept}/{alert.Cancel}]", line =>
            Is(line, "accept", alert.Accept) ? (true, alert.Accept is not null) : (Is(line, "cancel", alert.Cancel), false));

    private Task<string> ActionSheet(Page page, ActionSheetArguments sheet)
    {
        var buttons = new[] { sheet.Destruction }.Concat(sheet.Buttons).Append(sheet.Cancel).OfType<string>().ToArray();
        return Ask($"ACTION SHEET {sheet.Title}:\n" + string.Join("\n", buttons.Select(button => "  " + button)), line =>
            buttons.FirstOrDefault(button => button.Equals(line, StringComparison.OrdinalIgnoreCase)) is { } chosen ? (true, chosen) : (false, ""));
    }

    // A prompt takes the line as its text; the line "cancel" cancels it.
    private Task<string> Prompt(Page page, PromptArguments prompt) =>
        Ask($"PROMPT {prompt.Title}: {prompt.Message} [{prompt.Accept}/{prompt.Cancel}]", line =>
            (true, line.Equals("cancel", StringComparison.OrdinalIgnoreCase) ? null! : line));
}
