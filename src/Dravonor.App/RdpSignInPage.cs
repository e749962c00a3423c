/*
 * Shows a modal page that collects an RDP password and can save it as a named vault credential,
 * returning the outcome through a task. ShowAsync pushes the page and awaits a completion source.
 * That source is completed by Connect, Cancel, the back button, the window stopping or being
 * destroyed, the page disappearing, or cancellation of the lifetime token. A null result means no
 * sign-in. The closing and pushing flags make the first close win and handle closes that arrive
 * while the push is still in flight.
 */
using Dravonor.Core;
using Maui = Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Dravonor.App;

internal sealed record RdpSignInResult(Credential Credential, bool SaveInVault);

/// <summary>Workspace-contained sign-in page for RDP password credentials.</summary>
internal sealed class RdpSignInPage : ContentPage
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting ShowAsync from resuming inline inside the
    /// handler or pop that sets the result.
    /// </summary>
    readonly TaskCompletionSource<RdpSignInResult?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly CancellationToken lifetime;
    readonly Entry password = new() { IsPassword = true, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false };
    readonly Entry name = new();
    /// <summary>
    /// Set by the first close so that later triggers do nothing.
    /// </summary>
    bool closing;
    /// <summary>
    /// True while PushModalAsync is pending, when the page cannot yet be popped.
    /// </summary>
    bool pushing;
    Maui::Controls.INavigation? owner;
    Maui::Controls.Window? observedWindow;

    public RdpSignInPage(Host host, CancellationToken lifetime)
    {
        this.lifetime = lifetime;
        Title = "RDP sign-in";
        BackgroundColor = WorkspaceAppearance.Background;
        name.Text = $"{host.Name} · {host.Username}";
        foreach (var entry in new[] { name, password })
        {
            entry.TextColor = WorkspaceAppearance.Text;
            entry.BackgroundColor = WorkspaceAppearance.Raised;
        }
        SemanticProperties.SetDescription(password, "RDP password");
        SemanticProperties.SetDescription(name, "Saved credential name");

        var remember = new CheckBox();
        var nameRow = new VerticalStackLayout { Spacing = 4, IsVisible = false, Children = { new Label { Text = "Credential name", TextColor = WorkspaceAppearance.Muted }, name } };
        var notice = new Label { Text = "Save a new encrypted credential and link it to this host. Other authorized vault members can use it. Requires permission to edit the vault. Manage it later in Credentials or Edit host.", TextColor = WorkspaceAppearance.Muted, IsVisible = false };
        var error = new Label { TextColor = Colors.OrangeRed };
        var connect = new Button { Text = "Connect", BackgroundColor = WorkspaceAppearance.Selected, TextColor = WorkspaceAppearance.Text };
        // Checking the box reveals the name field and notice and changes the button text to
        // describe the save.
        remember.CheckedChanged += (_, args) => { nameRow.IsVisible = notice.IsVisible = args.Value; connect.Text = args.Value ? "Save and connect" : "Connect"; };
        connect.Clicked += async (_, _) =>
        {
            if (closing || lifetime.IsCancellationRequested) return;
            try
            {
                // An unsaved credential gets the fixed name "RDP sign-in". A saved one uses the
                // trimmed entered name, or an empty string when the text is null.
                var credential = new Credential(Guid.NewGuid(), remember.IsChecked ? name.Text?.Trim() ?? "" : "RDP sign-in", password.Text ?? "", CredentialKind.Password, null, null);
                // An ArgumentException from validation is shown in the error label and keeps the
                // page open.
                credential.Validate();
                await CloseAsync(new(credential, remember.IsChecked));
            }
            catch (ArgumentException exception) { error.Text = exception.Message; }
        };
        var cancel = new Button { Text = "Cancel" };
        cancel.Clicked += async (_, _) => await CloseAsync(null);
        Content = WorkspaceEditorLayout.Create(Title, new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                new Label { Text = $"{host.Username} · {host.Name}", TextColor = WorkspaceAppearance.Text },
                new Label { Text = "Password", TextColor = WorkspaceAppearance.Muted },
                password,
                new HorizontalStackLayout { Spacing = 8, Children = { remember, new Label { Text = "Save in vault for this host", TextColor = WorkspaceAppearance.Text, VerticalOptions = LayoutOptions.Center } } },
                nameRow,
                notice
            }
        }, WorkspaceEditorLayout.Actions(cancel, connect), error);
    }

    void Clear() => password.Text = name.Text = "";
    async Task CloseAsync(RdpSignInResult? result)
    {
        if (closing) return;
        closing = true;
        Clear();
        // A close during the push only reports null. ShowAsync sees closing afterwards, resets it
        // and calls CloseAsync again to pop the page.
        if (pushing) { completion.TrySetResult(null); return; }
        try
        {
            // Pops only when this page is topmost, so another modal above it is left in place. A
            // failed pop turns the result into null.
            if (owner?.ModalStack.LastOrDefault() == this) await owner.PopModalAsync();
        }
        catch { result = null; }
        // Once the lifetime is cancelled, even a valid credential is reported as null.
        completion.TrySetResult(lifetime.IsCancellationRequested ? null : result);
    }
    /// <summary>
    /// Returning true suppresses the default back navigation. The close runs through the
    /// dispatcher.
    /// </summary>
    protected override bool OnBackButtonPressed() { Dispatcher.Dispatch(async () => await CloseAsync(null)); return true; }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        observedWindow = Window;
        // Stopping or destroying the window ends the sign-in with null. The handlers are detached
        // in OnDisappearing.
        if (observedWindow is not null) { observedWindow.Stopped += Stopped; observedWindow.Destroying += Stopped; }
    }
    async void Stopped(object? sender, EventArgs args) => await CloseAsync(null);
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Clear();
        if (observedWindow is not null) { observedWindow.Stopped -= Stopped; observedWindow.Destroying -= Stopped; observedWindow = null; }
        // A disappearance not caused by CloseAsync still completes the task, with null.
        if (!closing) { closing = true; completion.TrySetResult(null); }
    }
    public async Task<RdpSignInResult?> ShowAsync(Maui::Controls.INavigation navigation)
    {
        void cancelled() => Dispatcher.Dispatch(async () => await CloseAsync(null));
        lifetime.ThrowIfCancellationRequested();
        owner = navigation; pushing = true;
        // Cancellation is dispatched to the UI thread. The registration is removed when ShowAsync
        // returns.
        using var registration = lifetime.Register(cancelled);
        try { await navigation.PushModalAsync(this); pushing = false; if (closing || lifetime.IsCancellationRequested) { closing = false; await CloseAsync(null); } return await completion.Task; }
        finally { pushing = false; Clear(); }
    }
}
