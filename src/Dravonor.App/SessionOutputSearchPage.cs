/*
 * Shows a modal page that searches frozen copies of open sessions' captured output, and through
 * ShowAsync returns the id of the session the user chose to open, or null. Each change to the
 * query, scope or case option calls Render, which rebuilds the hit list and bumps a revision so
 * that clicks on discarded rows do nothing. Every exit path ends in CloseAsync or OnDisappearing:
 * the two buttons, Android Back, the window stopping or being destroyed, and cancellation of the
 * lifetime token. Those paths set closing, wipe the displayed output and complete one shared
 * TaskCompletionSource. The pushing flag defers the pop until PushModalAsync returns, and
 * finishing stops OnDisappearing from replacing the chosen id while the page is being popped.
 */
using Dravonor.Core;

namespace Dravonor.App;

public sealed class SessionOutputSearchPage : ContentPage
{
    /// <summary>
    /// Replaced by an empty array in Clear, so after a close the Open handler's lookup finds no
    /// session.
    /// </summary>
    private SessionOutputSnapshot[] snapshots;
    private readonly CancellationToken lifetime;
    private readonly Entry query;
    private readonly Picker scope;
    private readonly CheckBox matchCase;
    private readonly VerticalStackLayout rows;
    private readonly Label summary;
    private readonly Label detailHeading;
    private readonly Editor detail;
    private readonly Button openSession;
    /// <summary>
    /// Completed once, by whichever exit path gets there first; continuations run asynchronously,
    /// so the caller of ShowAsync does not resume inside OnDisappearing or FinishCloseAsync.
    /// </summary>
    private readonly TaskCompletionSource<Guid?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Session id recorded by the first CloseAsync call and delivered by FinishCloseAsync; set to
    /// null by every path that ends without a choice.
    /// </summary>
    private Guid? result;
    private INavigation navigation;
    private Window observedWindow;
    private bool closing;
    private bool pushing;
    private bool finishing;
    private bool shown;
    /// <summary>
    /// Incremented by Render and Clear; each row's click handler captures the value from its own
    /// render and ignores clicks once the value has moved on.
    /// </summary>
    private long renderRevision;
    private SessionOutputHit? selectedHit;

    public SessionOutputSearchPage(SessionOutputSnapshot[] snapshots, CancellationToken lifetime)
    {
        // Copies the array so later changes to the caller's array do not shift the picker indexes,
        // which map item i to snapshots[i - 1].
        this.snapshots = [.. snapshots];
        this.lifetime = lifetime;
        Title = "Find in open sessions";
        BackgroundColor = Color.FromArgb("0B1423");

        query = new Entry { Placeholder = "Literal text in captured output", MaxLength = 512, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false, TextColor = Colors.White };
        scope = new() { Title = "Session", TextColor = Colors.White };
        scope.Items.Add("All open sessions");
        // Labels each session with its name and the first 8 characters of its Guid, for example
        // "build [3f2a9c1e]".
        foreach (var snapshot in this.snapshots) scope.Items.Add($"{snapshot.Name} [{snapshot.Id.ToString()[..8]}]");
        scope.SelectedIndex = 0;
        matchCase = new();
        rows = new() { Spacing = 6 };
        summary = new() { TextColor = Colors.LightSlateGray };
        detailHeading = new() { Text = "Select a match to preview it.", TextColor = Colors.White };
        detail = new()
        {
            IsReadOnly = true,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("081321"),
            FontSize = 14
        };
        openSession = new Button { Text = "Open selected session", IsEnabled = false };
        scope.SelectedIndexChanged += (_, _) => Render();
        openSession.Clicked += async (_, _) =>
        {
            // Stale hits are ignored: the id must still belong to one of the snapshots, and Clear
            // empties that list during a close.
            if (closing || lifetime.IsCancellationRequested || selectedHit is not { } hit) return;
            if (this.snapshots.Any(s => s.Id == hit.Id)) await CloseAsync(hit.Id);
        };
        query.TextChanged += (_, _) => Render();
        matchCase.CheckedChanged += (_, _) => Render();
        var back = new Button { Text = "Back to workspace" };
        back.Clicked += async (_, _) => await CloseAsync(null);
        var header = new VerticalStackLayout { Spacing = 8 };
        header.Add(new Label { Text = Title, FontSize = 24, TextColor = Colors.White });
        header.Add(new Label
        {
            Text = $"Frozen output · {snapshots.Length} sessions · {snapshots.Count(s => s.OlderOutputOmitted)} tails omit older text. Close and reopen to refresh.",
            TextColor = Colors.LightSlateGray,
            FontSize = 12,
        });
        header.Add(new Label { Text = "Search retained text only (up to 62,500 characters per session). Line numbers refer to captured tails. Previewing sends no input; Open selects the still-open tab. Output can contain secrets.", TextColor = Colors.LightSlateGray, FontSize = 12 });
        header.Add(query);
        header.Add(scope);
        header.Add(new HorizontalStackLayout { Children = { matchCase, new Label { Text = "Match case", TextColor = Colors.White } } });
        header.Add(summary);

        var browser = new Grid { ColumnSpacing = 12, RowSpacing = 8 };
        var list = new ScrollView { Content = rows };
        var inspector = new Grid
        {
            RowSpacing = 6,
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
        };
        detailHeading.MaxLines = 2;
        detailHeading.LineBreakMode = LineBreakMode.TailTruncation;
        inspector.Add(detailHeading);
        inspector.Add(detail, 0, 1);
        browser.Add(list);
        browser.Add(inspector, 1, 0);
        // Choose side-by-side or stacked panes from the width the browser
        // actually receives.
        bool? wideLayout = null;
        browser.SizeChanged += (_, _) =>
        {
            // The 760 threshold is compared against the grid's own width, not the window's;
            // wideLayout starts as null, so the first SizeChanged always builds the definitions.
            var widePair = browser.Width >= 760;
            // Rebuilding only when the mode flips avoids clearing the definitions on every resize.
            if (wideLayout == widePair) return;
            wideLayout = widePair;
            browser.ColumnDefinitions.Clear();
            browser.RowDefinitions.Clear();
            browser.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            browser.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            // Wide mode uses two star columns in one row; narrow mode uses two star rows in one
            // column, with the inspector moved to row 1.
            if (widePair) browser.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            else browser.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            Grid.SetColumn(inspector, widePair ? 1 : 0);
            Grid.SetRow(inspector, widePair ? 0 : 1);
        };

        foreach (var button in new Button[] { back, openSession })
        {
            button.FontSize = 13;
            button.Padding = new Thickness(10, 6);
            button.BackgroundColor = Color.FromArgb("1E293B");
            button.TextColor = Colors.White;
        }
        var footer = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        footer.Add(openSession);
        footer.Add(back, 1, 0);

        var page = new Grid { Padding = 16, RowSpacing = 10, RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        page.Add(header, 0, 0);
        page.Add(browser, 0, 1);
        page.Add(footer, 0, 2);

        Content = page;
        Render();
    }

    private void Render()
    {
        // Rows built by earlier renders keep their old revision, so their clicks become no-ops.
        long revision = ++renderRevision;
        rows.Clear();
        selectedHit = null;
        detail.Text = "";
        detailHeading.Text = "Select a match to preview it.";
        openSession.IsEnabled = false;
        // The reset above still runs during a close, so no output remains visible once closing is
        // set.
        if (closing || lifetime.IsCancellationRequested) return;
        // Index 0 means all sessions. Index 3 selects snapshots[2]. An index of -1, which occurs
        // after Items.Clear, falls back to the whole array.
        var selectedSnapshots = scope.SelectedIndex > 0 && scope.SelectedIndex <= snapshots.Length
            ? [snapshots[scope.SelectedIndex - 1]]
            : snapshots;
        var search = SessionOutputSearch.Find(selectedSnapshots, query.Text ?? "", matchCase.IsChecked);
        // Shows "7 matches", or "100+ (first 100 shown) matches" when the search reports more
        // results than it returned.
        summary.Text = string.IsNullOrEmpty(query.Text) ? "Enter text to search captured session output." : $"{search.Hits.Count}{(search.MoreMatches ? "+ (first 100 shown)" : "")} matches";
        foreach (var hit in search.Hits)
        {
            var row = new Button
            {
                Text = $"{hit.Name} [{hit.Id.ToString()[..8]}] · captured line {hit.Line}\n{hit.Preview}",
                BackgroundColor = Color.FromArgb("15283E"),
                TextColor = Colors.White,
                FontSize = 13,
                Padding = new Thickness(10, 6),
                LineBreakMode = LineBreakMode.TailTruncation
            };
            row.Clicked += (_, _) =>
            {
                // Selection highlights the clicked row and puts the full preview in the read-only
                // editor; Open becomes usable only after this.
                if (closing || lifetime.IsCancellationRequested || revision != renderRevision) return;
                selectedHit = hit;
                foreach (var child in rows.Children.OfType<Button>())
                {
                    child.BackgroundColor = Color.FromArgb("15283E");
                    child.FontAttributes = FontAttributes.None;
                }
                row.BackgroundColor = Color.FromArgb("155E75");
                row.FontAttributes = FontAttributes.Bold;
                detailHeading.Text = $"{hit.Name} · captured line {hit.Line} · matching excerpt";
                detail.Text = hit.Preview;
                openSession.IsEnabled = true;
            };
            rows.Add(row);
        }
    }

    private void Clear()
    {
        // Any Render that these resets trigger stops at its early return, because every caller has
        // already set closing or has a cancelled lifetime.
        snapshots = [];
        selectedHit = null;
        detail.Text = "";
        detailHeading.Text = "";
        openSession.IsEnabled = false;
        scope.Items.Clear();
        rows.Clear();
        query.Text = "";
        query.IsEnabled = false;
        summary.Text = "";
        renderRevision++;
    }

    /// <summary>
    /// Only the first call records a value; later calls, such as the one ShowAsync makes after the
    /// push, keep it. A cancelled lifetime overrides it with null.
    /// </summary>
    private async Task CloseAsync(Guid? value)
    {
        if (!closing)
        {
            closing = true;
            result = value;
        }
        if (lifetime.IsCancellationRequested) result = null;
        Clear();
        // While PushModalAsync has not returned there is nothing to pop yet, so ShowAsync calls
        // CloseAsync again once the push completes.
        if (!pushing) await FinishCloseAsync();
    }

    private async Task FinishCloseAsync()
    {
        // Guards against re-entry while the pop is in progress; OnDisappearing also reads this
        // flag and leaves the result alone while it is set.
        if (finishing) return;
        finishing = true;
        try
        {
            // Pops only if this page is the top modal, so a page that was never pushed, or was
            // already removed, just completes.
            if (navigation?.ModalStack.LastOrDefault() == this) await navigation.PopModalAsync();
        }
        catch (Exception)
        {
            // A failed pop reports no selection rather than an id for a page that may still be
            // visible.
            result = null;
        }
        finally
        {
            finishing = false;
            // TrySetResult is a no-op if OnDisappearing or an earlier finish has already completed
            // the task.
            completion.TrySetResult(lifetime.IsCancellationRequested ? null : result);
            result = null;
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Android Back follows the same close request that visibly closes the
        // page; never leak control while a caller is waiting for a modal.
        _ = CloseAsync(null);
        // Returning true consumes the Back press, so the platform does not pop the page itself.
        return true;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Drops handlers on any previously observed window before subscribing to the current one,
        // so repeated appearances never stack subscriptions.
        Unsubscribe();
        observedWindow = Window;
        if (observedWindow is not null)
        {
            observedWindow.Stopped += WindowStopped;
            observedWindow.Destroying += WindowStopped;
        }
        // Deferred so focus is set after the page is shown; a close requested before appearing is
        // completed here instead.
        Dispatcher.Dispatch(async () =>
        {
            if (closing || lifetime.IsCancellationRequested) await CloseAsync(null);
            else query.Focus();
        });
    }

    private async void WindowStopped(object sender, EventArgs args)
    {
        // Discards any id already chosen, even if a close is already under way, so a stopped
        // window never opens a session.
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
        closing = true;
        Unsubscribe();
        Clear();
        // When the page disappears outside FinishCloseAsync, the caller gets null. During
        // FinishCloseAsync's own pop, its finally block delivers the result instead.
        if (!finishing)
        {
            result = null;
            completion.TrySetResult(null);
        }
    }

    public async Task<Guid?> ShowAsync(INavigation owner)
    {
        // Single use: a second call would wait on a task that may already have completed, and on a
        // page that was already cleared.
        if (shown) throw new InvalidOperationException("This search was already shown.");
        shown = true;
        if (lifetime.IsCancellationRequested)
        {
            Clear();
            return null;
        }
        navigation = owner;
        // Marks the push window during which CloseAsync must not try to pop.
        pushing = true;
        // The callback can run on any thread, so it is marshalled to the dispatcher; disposing the
        // registration when ShowAsync returns stops later firings.
        using var stop = lifetime.Register(() => Dispatcher.Dispatch(async () =>
        {
            result = null;
            await CloseAsync(null);
        }));
        try
        {
            await owner.PushModalAsync(this);
            pushing = false;
            // Completes a close that was requested, or a cancellation that occurred, while the
            // push was still running.
            if (closing || lifetime.IsCancellationRequested) await CloseAsync(null);
            return await completion.Task;
        }
        finally
        {
            // Modal presentation can be unavailable or unwound while this
            // page is being created. Closing makes OnDisappearing and the
            // cancellation registration stale if they fire later.
            pushing = false;
            // Setting closing here also makes later OnDisappearing and cancellation callbacks find
            // the page already closed, including when PushModalAsync throws.
            closing = true;
            result = null;
            Clear();
            Unsubscribe();
        }
    }
}
