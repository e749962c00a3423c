/*
 * Shows a cached workspace snapshot as a read-only, filterable list of hosts inside a modal page,
 * and loads and saves RDP preference profiles by scope key. ShowAsync pushes the page and then
 * waits on a completion source. The close button, the back button, the window stopping or being
 * destroyed, cancellation of the lifetime token, and the page disappearing all lead to Clear,
 * which wipes the cached rows. Each of these paths also completes that source. The pushing and
 * closing flags make a close that arrives mid-push wait until the push finishes before popping.
 */
using System.Linq;
using Dravonor.Core;
using Dravonor.Rdp;

namespace Dravonor.App;
public sealed class OfflineVaultPage : ContentPage
{
    private Row[] hosts;
    private readonly Entry query = new() { Placeholder = "Filter cached hosts", MaxLength = 200, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false };
    private readonly VerticalStackLayout rows = new() { Spacing = 6 };
    private readonly Label status = new() { TextColor = Colors.LightSlateGray };
    private readonly CancellationToken lifetime;
    private readonly TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private INavigation? navigation;
    private Window? observedWindow;
    private bool closing;
    private bool pushing;
    private bool finishing;
    public OfflineVaultPage(Workspace workspace, OfflineVaultSnapshot snapshot, CancellationToken lifetime)
    {
        this.lifetime = lifetime;
        var groups = workspace.Groups.ToDictionary(g => g.Id, g => g.Name);
        // Hosts with no GroupId, or whose id is missing from the group map, are labelled "(root)".
        hosts = workspace.Hosts.Select(h => new Row(h.Name, $"{h.Address}:{h.Port}", h.GroupId is { } id && groups.TryGetValue(id, out var name) ? name : "(root)", h.Protocol.ToString())).ToArray();
        Title = "Offline · browse only";
        BackgroundColor = Color.FromArgb("0B1423");
        var close = new Button { Text = "Close cached view" };
        close.Clicked += async (_,_) => await CloseAsync();
        var grid = new Grid { Padding = 20, RowSpacing = 12, RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        grid.Add(new VerticalStackLayout { Spacing = 8, Children =
                {
                    new Label { Text = "OFFLINE · BROWSE ONLY", FontSize = 22, TextColor = Colors.Orange },
                    new Label { Text = $"Cached revision {snapshot.Revision} · saved {snapshot.SavedAt:u}\nVault {snapshot.WorkspaceId:D}\nThis is a local historical snapshot. Current permissions, archive state and revocation cannot be checked. No connections, commands, edits or synchronization are available here.", TextColor = Colors.White },
                    new Label { Text = $"{workspace.Hosts.Length} hosts · {workspace.Groups.Length} folders · {workspace.Credentials.Length} credentials · {workspace.Macros.Length} macros. Credential values and macro bodies are not shown.", TextColor = Colors.LightSlateGray },
                    query, status
                }}, 0, 0);
        grid.Add(new ScrollView { Content = rows }, 0, 1);
        grid.Add(close, 0, 2);
        Content = grid;
        // Every keystroke rebuilds the list from scratch.
        query.TextChanged += (_,_) => Render();
        Render();
    }
    /// <summary>
    /// An empty query matches every host, because Contains with an empty string is true.
    /// </summary>
    private void Render()
    {
        rows.Clear();
        if (closing || lifetime.IsCancellationRequested) return;
        var text = query.Text ?? "";
        var matches = hosts.Where(h => $"{h.Name}\n{h.Address}\n{h.Group}".Contains(text, StringComparison.OrdinalIgnoreCase)).Take(201).ToArray();
        status.Text = matches.Length > 200 ? "First 200 matches shown; refine the filter." : $"{matches.Length} matching hosts.";
        foreach (var h in matches.Take(200)) rows.Add(new Label { Text = $"{h.Name} · {h.Protocol}\n{h.Address} · folder: {h.Group}", TextColor = Colors.White });
    }
    /// <summary>
    /// Drops the host array and replaces the whole page content, so nothing from the snapshot stays
    /// rendered after closing.
    /// </summary>
    private void Clear()
    {
        hosts = [];
        query.Text = "";
        query.IsEnabled = false;
        rows.Clear();
        status.Text = "";
        Content = new Label { Text = "Cached view closed." };
    }
    private async Task CloseAsync()
    {
        closing = true;
        Clear();
        // While the push is still in flight, popping is deferred. ShowAsync calls CloseAsync again
        // once PushModalAsync returns.
        if (!pushing) await FinishAsync();
    }
    private async Task FinishAsync()
    {
        // Guards against re-entrant pops while one is awaiting. The finally block resets the flag,
        // so a later call can try again.
        if (finishing) return;
        finishing = true;
        // The page is popped only when it is the top modal. Even if popping throws
        // InvalidOperationException, completion is still set.
        try { if (navigation?.ModalStack.LastOrDefault() == this) await navigation.PopModalAsync(); }
        catch (InvalidOperationException) { }
        finally { finishing = false; completion.TrySetResult(); }
    }
    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync();
        // Returning true keeps the platform from navigating back on its own, so closing goes
        // through CloseAsync.
        return true;
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        observedWindow = Window;
        if (observedWindow is not null) { observedWindow.Stopped += Stop; observedWindow.Destroying += Stop; }
        // Covers a close or cancellation that happened before the page appeared. Dispatching
        // delays the pop until OnAppearing has returned.
        if (closing || lifetime.IsCancellationRequested) Dispatcher.Dispatch(async () => await CloseAsync());
    }
    private async void Stop(object? sender, EventArgs args) => await CloseAsync();
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Unsubscribes from the same window that was subscribed in OnAppearing, not whichever
        // window is current now.
        if (observedWindow is not null) { observedWindow.Stopped -= Stop; observedWindow.Destroying -= Stop; }
        observedWindow = null;
        closing = true;
        Clear();
        // Completes ShowAsync even when the page was removed by navigation that never went through
        // FinishAsync.
        completion.TrySetResult();
    }
    public async Task ShowAsync(INavigation target)
    {
        navigation = target;
        if (lifetime.IsCancellationRequested) { await CloseAsync(); return; }
        // A cancellation callback can run on any thread, so the close is marshalled through the
        // page's dispatcher.
        var registration = lifetime.Register(() => Dispatcher.Dispatch(async () => await CloseAsync()));
        try
        {
            pushing = true;
            try
            {
                await target.PushModalAsync(this);
                pushing = false;
                if (closing || lifetime.IsCancellationRequested) { await CloseAsync(); }
                await completion.Task;
            }
            finally { pushing = false; closing = true; Clear(); }
        }
        finally { registration.Dispose(); }
    }
    private sealed record Row(string Name, string Address, string Group, string Protocol);
}
internal static class RdpPreferences
{
    /// <summary>
    /// An empty or unparsable stored value is caught, and RdpPreferenceProfile.Default is returned.
    /// </summary>
    public static RdpPreferenceProfile Load(string scope) { try { return RdpPreferenceProfile.Parse(Preferences.Default.Get<string>(scope, "")); } catch (Exception) { return RdpPreferenceProfile.Default; } }
    public static void Save(string scope, RdpPreferenceProfile profile) => Preferences.Default.Set(scope, profile.Serialize());
}
