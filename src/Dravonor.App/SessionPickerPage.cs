/*
 * Shows a modal, searchable list of sessions and returns the chosen session Id through a task, or
 * null if nothing was chosen. ShowAsync pushes the page and awaits a TaskCompletionSource. Row
 * buttons, Cancel, the back button, the page disappearing and the lifetime token all end in a
 * single result, guarded by the `closing` flag. `pushing` covers a close that arrives while the
 * push is still in flight: the task then gets null at once, and ShowAsync pops the page once the
 * push finishes.
 */
using System.Threading;
using Microsoft.Maui.Controls;

namespace Dravonor.App;

internal sealed record SessionPickerEntry(Guid Id, string Name, string State, bool NewOutput);

/// Searchable modal list for switching sessions without visual tab strip.
internal sealed class SessionPickerPage : ContentPage
{
    /// <summary>
    /// Continuations run asynchronously, so the awaiting code in ShowAsync does not run inline
    /// inside TrySetResult during CloseAsync or OnDisappearing.
    /// </summary>
    readonly TaskCompletionSource<Guid?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly SearchBar search = new() { Placeholder = "Find an open session by name or ID", TextColor = Colors.White, MaxLength = 200 };
    readonly VerticalStackLayout rows = new() { Spacing = 6 };
    SessionPickerEntry[] entries;
    readonly CancellationToken lifetime;
    INavigation? owner;
    bool closing;
    bool pushing;

    public SessionPickerPage(SessionPickerEntry[] entries, CancellationToken lifetime)
    {
        this.entries = entries;
        this.lifetime = lifetime;
        Title = "Switch session";
        BackgroundColor = Color.FromArgb("0B1423");
        var header = new VerticalStackLayout { Spacing = 8, Children =
        {
            new Label { Text = "Open sessions", FontSize = 24, TextColor = Colors.White },
            search,
            new Label { Text = "Select an existing tab. Status is a snapshot; switching stops MultiExec broadcast.", TextColor = Colors.LightSlateGray }
        } };
        var cancel = new Button { Text = "Cancel", BackgroundColor = Color.FromArgb("1B2D43"), TextColor = Colors.White };
        cancel.Clicked += async (_, _) => await CloseAsync(null);
        var layout = new Grid
        {
            Padding = 24,
            RowSpacing = 12,
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) }
        };
        layout.Add(header, 0, 0);
        layout.Add(new ScrollView { Content = rows }, 0, 1);
        layout.Add(cancel, 0, 2);
        Content = layout;
        search.TextChanged += (_, _) => Render();
        Render();
    }
    /// <summary>
    /// Rebuilds every row from scratch on each search change.
    /// </summary>
    void Render()
    {
        rows.Clear();
        // A null or empty search text matches every entry, because Contains("") is true.
        foreach (var entry in entries.Where(e => e.Name.Contains(search.Text ?? "", StringComparison.OrdinalIgnoreCase)
            || e.Id.ToString().Contains(search.Text ?? "", StringComparison.OrdinalIgnoreCase)))
        {
            // A Guid string is always 36 characters, so [..8] is safe. A row reads, for example,
            // "Build · Running · New output" with the first eight Id characters below it.
            var button = new Button { Text = $"{entry.Name} · {entry.State}{(entry.NewOutput ? " · New output" : "")}\n{entry.Id.ToString()[..8]}",
                BackgroundColor = Color.FromArgb("182940"), TextColor = Colors.White };
            button.Clicked += async (_, _) => await CloseAsync(entry.Id);
            rows.Add(button);
        }
        if (rows.Count == 0)
        {
            rows.Add(new Label { Text = "No matching open sessions.", TextColor = Colors.LightSlateGray });
        }
    }
    void Clear()
    {
        entries = [];
        rows.Clear();
        search.Text = "";
    }

    async Task CloseAsync(Guid? result)
    {
        // Only the first close counts; later calls return without doing anything.
        if (closing)
        {
            return;
        }
        closing = true;
        Clear();
        if (pushing)
        {
            completion.TrySetResult(null);
            return;
        }
        try
        {
            // Pops only when this page is the top modal, so a page pushed on top of it is never
            // popped instead; a failed pop turns the result into null.
            if (owner?.ModalStack.LastOrDefault() == this)
            {
                await owner.PopModalAsync();
            }
        }
        catch
        {
            result = null;
        }
        // A cancelled lifetime yields null even if a row was clicked.
        completion.TrySetResult(lifetime.IsCancellationRequested ? null : result);
    }

    /// Present the page. Cancelling the lifetime closes it.
    public async Task<Guid?> ShowAsync(INavigation navigation)
    {
        lifetime.ThrowIfCancellationRequested();
        owner = navigation;
        pushing = true;
        // The token callback can fire on any thread, so the close is dispatched to the UI thread;
        // disposing the registration detaches it when ShowAsync ends.
        using var registration = lifetime.Register(() => Dispatcher.Dispatch(async () => await CloseAsync(null)));
        try
        {
            await navigation.PushModalAsync(this);
            pushing = false;
            if (closing || lifetime.IsCancellationRequested)
            {
                // Resets the flag set by an early close so that CloseAsync runs again and actually
                // pops the page this time.
                closing = false;
                await CloseAsync(null);
            }
            else
            {
                search.Focus();
            }
            return await completion.Task;
        }
        finally
        {
            pushing = false;
            // Drops the entries and rows so the page holds no session data after returning.
            Clear();
        }
    }

    protected override bool OnBackButtonPressed()
    {
        Dispatcher.Dispatch(async () => await CloseAsync(null));
        // Returning true suppresses the default back navigation; CloseAsync pops the page itself.
        return true;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Clear();
        // The page was removed some other way, so the result is resolved as null here.
        if (!closing)
        {
            closing = true;
            completion.TrySetResult(null);
        }
    }
}
