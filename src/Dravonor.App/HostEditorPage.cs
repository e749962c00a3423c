/*
 * A modal form for creating, editing or duplicating a host, which hands back a HostEditorResult
 * through a task instead of changing the Workspace itself. ShowAsync pushes the page and awaits a
 * shared TaskCompletionSource. Every exit path resolves that task once: save, cancel, back button,
 * window stop or destroy, lifetime cancellation and disappearance. The exits coordinate through
 * the closing, saving and pushing flags. Each exit clears the entry fields, including passwords
 * and key text. Save returns the built host and, when one was requested, a new credential that has
 * already passed validation.
 */
using Dravonor.Core;
using Dravonor.Ssh;

namespace Dravonor.App;

internal sealed class HostEditorPage : ContentPage
{
    /// <summary>
    /// Resolved exactly once with the page's outcome, where null means cancelled. Continuations run
    /// asynchronously so that the awaiting caller does not resume inline inside CloseAsync's
    /// TrySetResult.
    /// </summary>
    readonly TaskCompletionSource<HostEditorResult?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// When cancelled, the page closes with a null result, and any save already under way reports
    /// that the vault is locked.
    /// </summary>
    readonly CancellationToken lifetime;
    readonly Entry name = Field(), address = Field(), port = Field(), username = Field(), pin = Field()
        , credentialName = Field(), password = Field(true), passphrase = Field(true);
    readonly Editor privateKey = new() { MinimumHeightRequest = 160, IsVisible = false, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false, TextColor = Colors.White, BackgroundColor = WorkspaceAppearance.Raised };
    readonly Label error = new() { TextColor = Colors.OrangeRed };
    /// <summary>
    /// closing makes close idempotent and disables saving. saving blocks re-entrant save clicks.
    /// pushing marks the window in which PushModalAsync has not yet returned.
    /// </summary>
    bool closing, saving, pushing;
    /// <summary>
    /// The navigation this page was pushed onto; CloseAsync pops from it only when this page is on
    /// top of its modal stack.
    /// </summary>
    Microsoft.Maui.Controls.INavigation? owner;
    /// <summary>
    /// Keeps the exact window subscribed in OnAppearing so that OnDisappearing unsubscribes the
    /// same instance even if Window changes.
    /// </summary>
    Window? observedWindow;

    static Entry Field(bool secret = false) => new() { TextColor = Colors.White, BackgroundColor = WorkspaceAppearance.Raised, IsPassword = secret, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false };
    /// <summary>
    /// The field also gets the caption as its semantic description, so screen readers announce it
    /// without relying on the separate label.
    /// </summary>
    static View Labeled(string text, View field)
    {
        SemanticProperties.SetDescription(field, text);
        return new VerticalStackLayout { Spacing = 4, Children = { new Label { Text = text, TextColor = Colors.LightSlateGray, FontSize = 13 }, field } };
    }

    public HostEditorPage(Workspace workspace, Host? source, bool duplicate, CancellationToken lifetime)
    {
        this.lifetime = lifetime;
        // Edits keep the source's Id. New and duplicated hosts get a fresh Id, which also keeps a
        // duplicate from excluding its source in the jump-host list below.
        Guid id = duplicate || source is null ? Guid.NewGuid() : source.Id;
        Title = source is null ? "New host" : duplicate ? "Duplicate host" : "Edit host";
        BackgroundColor = WorkspaceAppearance.Background;
        name.Text = source is null ? "" : source.Name + (duplicate ? " copy" : "");
        address.Text = source?.Address ?? "";
        username.Text = source?.Username ?? "";
        port.Text = (source?.Port ?? 22).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A duplicate starts with no pinned fingerprint, so its server key is verified again on
        // first connection.
        pin.Text = duplicate ? "" : source?.HostKeySha256 ?? "";
        Picker protocol = new() { Title = "Protocol", TextColor = Colors.White, ItemsSource = new[] { "SSH", "RDP" }, SelectedIndex = source?.Protocol == ConnectionProtocol.Rdp ? 1 : 0 };
        var groups = FolderEditPlan.ParentChoices(workspace, new HashSet<Guid>()).ToArray();
        Guid? groupId = source?.GroupId;
        Picker folder = new()
        {
            Title = "Folder",
            TextColor = Colors.White,
            ItemsSource = new[] { "Root" }.Concat(groups.Select(g => g.Path + " [" + g.Id.ToString()[..8] + "]")).ToArray(),
            SelectedIndex = groupId is { } selectedGroup ? Array.FindIndex(groups, g => g.Id == selectedGroup) + 1 : 0
        };
        var credentials = workspace.Credentials.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        var credential = new Picker { Title = "Credential", TextColor = Colors.White };
        var credentialChoices = Array.Empty<HostCredentialChoice>();
        // The remembered choice survives protocol switches. ShowProtocol rebuilds the list and
        // looks this choice up again rather than keeping a raw index.
        var selectedCredential = source?.CredentialId is { } sourceCredential
            ? new HostCredentialChoice(HostCredentialChoiceKind.Saved, sourceCredential)
            : new HostCredentialChoice(HostCredentialChoiceKind.None);
        bool rebuildingCredentials = false;
        var credentialHint = new Label { TextColor = Colors.LightSlateGray, FontSize = 12 };
        // Jump candidates are SSH hosts other than this one that have no jump host of their own,
        // which enforces the one-hop limit. They also need a credential that still exists in the
        // workspace.
        var jumps = workspace.Hosts.Where(h => h.Protocol == ConnectionProtocol.Ssh && h.Id != id && h.JumpHostId is null && h.CredentialId is { } hostCredential && credentials.Any(c => c.Id == hostCredential))
            .OrderBy(h => h.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        Picker jump = new()
        {
            Title = "SSH route",
            TextColor = Colors.White,
            ItemsSource = new[] { "Direct connection" }.Concat(jumps.Select(h => $"{h.Name} · {h.Address}:{h.Port} [{h.Id.ToString()[..8]}]")).ToArray(),
            SelectedIndex = source?.JumpHostId is { } jumpId ? Array.FindIndex(jumps, h => h.Id == jumpId) + 1 : 0
        };
        var newCredential = new VerticalStackLayout { Spacing = 8 };
        newCredential.Add(Labeled("Credential name", credentialName));
        var passwordRow = Labeled("Password", password);
        newCredential.Add(passwordRow);
        var useKey = new CheckBox();
        var keyFields = new VerticalStackLayout { Spacing = 8 };
        keyFields.Add(new HorizontalStackLayout { Children = { useKey, new Label { Text = "Show private key to paste or edit", TextColor = Colors.LightSlateGray, VerticalOptions = LayoutOptions.Center } } });
        useKey.CheckedChanged += (_, args) => privateKey.IsVisible = args.Value;
        keyFields.Add(Labeled("Private key (PEM or OpenSSH)", privateKey));
        keyFields.Add(Labeled("Passphrase (optional)", passphrase));
        newCredential.Add(keyFields);
        void ShowCredential()
        {
            // A negative index means the remembered credential is not in the list for the current
            // protocol; the hint then asks the user to choose explicitly.
            var selection = credential.SelectedIndex < 0 ? null : credentialChoices[credential.SelectedIndex];
            newCredential.IsVisible = selection?.Kind is HostCredentialChoiceKind.NewPassword or HostCredentialChoiceKind.NewPrivateKey;
            passwordRow.IsVisible = selection?.Kind == HostCredentialChoiceKind.NewPassword;
            keyFields.IsVisible = selection?.Kind == HostCredentialChoiceKind.NewPrivateKey;
            credentialHint.Text = selection is null
                ? "The previous credential is unavailable for this protocol. Select a password credential or explicitly choose None."
                : "Saved credentials are encrypted in the vault and shared with its authorized members. Edit passwords in Tools → Credentials.";
        }
        credential.SelectedIndexChanged += (_, _) =>
        {
            // Replacing ItemsSource in ShowProtocol can raise this event with a transient index.
            // Ignoring it keeps selectedCredential from being overwritten before Find restores it.
            if (rebuildingCredentials)
            {
                return;
            }
            if (credential.SelectedIndex >= 0)
            {
                selectedCredential = credentialChoices[credential.SelectedIndex];
            }
            ShowCredential();
        };
        var ssh = new VerticalStackLayout { Spacing = 12, Children = { Labeled("Route · one jump host maximum", jump), Labeled("Trusted SHA256 fingerprint (optional)", pin), new Label { Text = "Leave the fingerprint empty to verify the server key on first connection. Duplicating a host does not copy its trusted key. None asks for a password when opening or reconnecting an SSH terminal, with optional vault saving. File browsers and tunnels still offer explicit authentication-prompts actions. Folder sessions, command batches and jump hosts require a saved credential.", TextColor = Colors.LightSlateGray, FontSize = 12 } } };
        var rdp = new Label { Text = "Embedded RDP uses the selected vault password automatically. None prompts each time. The external Windows Remote Desktop fallback still handles credentials separately.", TextColor = Colors.LightSlateGray };
        int previousProtocol = protocol.SelectedIndex;
        void ShowProtocol()
        {
            ssh.IsVisible = protocol.SelectedIndex == 0;
            rdp.IsVisible = !ssh.IsVisible;
            // The flag is reset in finally, so an exception while rebuilding cannot leave later
            // user selections permanently ignored.
            rebuildingCredentials = true;
            try
            {
                credentialChoices = HostCredentialChoices.Create(ssh.IsVisible ? ConnectionProtocol.Ssh : ConnectionProtocol.Rdp, credentials);
                credential.ItemsSource = credentialChoices;
                credential.SelectedIndex = HostCredentialChoices.Find(credentialChoices, selectedCredential);
            }
            finally
            {
                rebuildingCredentials = false;
            }
            ShowCredential();
            // Only replace the previous protocol's default port when switching protocols. Preserve custom/imported
            // ports even if the user happens to type the opposite protocol's default explicitly.
            string oldDefault = previousProtocol == 0 ? "22" : "3389";
            if (port.Text == oldDefault)
            {
                port.Text = protocol.SelectedIndex == 0 ? "22" : "3389";
            }
            previousProtocol = protocol.SelectedIndex;
        }
        protocol.SelectedIndexChanged += (_, _) => ShowProtocol();
        // Runs once to populate the credential list and apply visibility for the initial protocol,
        // because no change event has fired yet.
        ShowProtocol();
        var form = new VerticalStackLayout { Spacing = 12, Children = {
            WorkspaceEditorLayout.Pair(Labeled("Name", name), Labeled("Protocol", protocol), 180),
            WorkspaceEditorLayout.Pair(Labeled("Address", address), Labeled("Port", port), 100),
            WorkspaceEditorLayout.Pair(Labeled("Username", username), Labeled("Folder", folder), 280),
            new VerticalStackLayout { Spacing = 8, Children = { Labeled("Credential", credential), newCredential, credentialHint } },
            ssh,
            rdp
        } };
        var save = new Button { Text = "Review and save", BackgroundColor = Color.FromArgb("256B83"), TextColor = Colors.White };
        save.Clicked += async (_, _) =>
        {
            if (saving || closing)
            {
                return;
            }
            // From here the button stays disabled until finally; if CloseAsync set closing, it
            // stays disabled for good.
            saving = true;
            save.IsEnabled = false;
            error.Text = "";
            try
            {
                lifetime.ThrowIfCancellationRequested();
                // Folder index 0 is Root, so index n maps to groups[n - 1].
                var targetFolder = folder.SelectedIndex > 0 ? groups[folder.SelectedIndex - 1].Id : (Guid?)null;
                // No selection is saved as None rather than keeping the unavailable previous
                // credential.
                var selection = credential.SelectedIndex < 0 ? new HostCredentialChoice(HostCredentialChoiceKind.None) : credentialChoices[credential.SelectedIndex];
                Credential? created = null;
                if (selection.Kind is HostCredentialChoiceKind.NewPassword or HostCredentialChoiceKind.NewPrivateKey)
                {
                    // A password credential carries no key material and a key credential no password.
                    var key = selection.Kind == HostCredentialChoiceKind.NewPrivateKey;
                    created = new Credential(
                        Guid.NewGuid(), credentialName.Text,
                        Password: key ? null : password.Text,
                        Kind: key ? CredentialKind.PrivateKey : CredentialKind.Password,
                        PrivateKey: key ? privateKey.Text : null, Passphrase: key ? passphrase.Text : null);
                    // Preflight the new vault object before it lands in the committed Workspace.
                    SshCredential.Validate(created);
                }
                // NumberStyles.None accepts only digits. A sign, surrounding spaces, empty text or
                // overflow all fail the parse and give port 0; for example, " 22" becomes 0.
                var host = new Host(id, name.Text, address.Text, int.TryParse(port.Text, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int p) ? p : 0, username.Text, GroupId: targetFolder,
                    Protocol: ssh.IsVisible ? ConnectionProtocol.Ssh : ConnectionProtocol.Rdp,
                    CredentialId: selection.CredentialId ?? created?.Id,
                    JumpHostId: ssh.IsVisible && jump.SelectedIndex > 0 ? jumps[jump.SelectedIndex - 1].Id : null,
                    HostKeySha256: string.IsNullOrWhiteSpace(pin.Text) ? null : pin.Text);
                // A cancellation that arrives after validation returns without a result, because
                // the lifetime registration is already closing the page.
                if (lifetime.IsCancellationRequested)
                {
                    return;
                }
                await CloseAsync(new HostEditorResult(host, created));
            }
            catch (Exception saveError)
            {
                error.Text = lifetime.IsCancellationRequested ? "Save was cancelled because the vault is locked." : saveError.Message;
            }
            finally
            {
                saving = false;
                save.IsEnabled = !closing;
            }
        };
        var cancel = new Button { Text = "Cancel", BackgroundColor = Color.FromArgb("1B2D43"), TextColor = Colors.White };
        cancel.Clicked += async (_, _) => await CloseAsync(null);
        Content = WorkspaceEditorLayout.Create(Title, form, WorkspaceEditorLayout.Actions(cancel, save), error);
    }

    void Clear()
    {
        // Clearing the fields on every exit keeps typed secrets out of controls that may outlive
        // the modal.
        foreach (Entry entry in new[] { name, address, port, username, pin, credentialName, password, passphrase })
        {
            entry.Text = "";
        }
        privateKey.Text = "";
    }

    async Task CloseAsync(HostEditorResult? result)
    {
        if (closing)
        {
            return;
        }
        closing = true;
        Clear();
        // The completion is resolved with null now. ShowAsync, after its push returns, sees
        // closing, resets it and calls back here to pop the page.
        if (pushing)
        {
            // Cancellation while ownership transfer is still unsettled must not remove an
            // arbitrary modal page. Let PushModalAsync settle and then close this page once.
            completion.TrySetResult(null);
            return;
        }
        try
        {
            // The check only pops when this page is on top, so it never removes another modal
            // pushed above it.
            if (owner?.ModalStack.LastOrDefault() == this)
            {
                await owner.PopModalAsync();
            }
        }
        catch
        {
            // If popping fails, the result is discarded, so the caller never receives a save whose
            // page stayed open.
            result = null;
        }
        completion.TrySetResult(lifetime.IsCancellationRequested ? null : result);
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true suppresses the default back navigation; closing goes through CloseAsync
        // so that the result is resolved and the page is popped once.
        Dispatcher.Dispatch(async () => await CloseAsync(null));
        return true;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        observedWindow = Window;
        if (observedWindow is not null)
        {
            observedWindow.Stopped += Stopped;
            observedWindow.Destroying += Stopped;
        }
    }

    /// <summary>
    /// Handles both Stopped and Destroying; async void is needed to match the event signature.
    /// </summary>
    async void Stopped(object? sender, EventArgs args) => await CloseAsync(null);

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Clear();
        if (observedWindow is not null)
        {
            observedWindow.Stopped -= Stopped;
            observedWindow.Destroying -= Stopped;
            observedWindow = null;
        }
        // When the page is removed by any other route, a null result is set so that ShowAsync's
        // caller does not wait forever.
        if (!closing)
        {
            closing = true;
            completion.TrySetResult(null);
        }
    }

    public async Task<HostEditorResult?> ShowAsync(Microsoft.Maui.Controls.INavigation navigation)
    {
        lifetime.ThrowIfCancellationRequested();
        owner = navigation;
        pushing = true;
        // Cancellation can fire on any thread, so the close is dispatched to the UI thread. The
        // registration is disposed when ShowAsync returns.
        using var registration = lifetime.Register(() => Dispatcher.Dispatch(async () => await CloseAsync(null)));
        try
        {
            await navigation.PushModalAsync(this);
            pushing = false;
            // Handles a close or cancellation that arrived while the push was unsettled. closing
            // is reset so that this second CloseAsync really pops the page, while its TrySetResult
            // is a no-op because the result is already set.
            if (closing || lifetime.IsCancellationRequested)
            {
                closing = false;
                await CloseAsync(null);
            }
            return await completion.Task;
        }
        finally
        {
            // Runs on every exit, including a failed push, so pushing never stays set and the
            // fields are wiped.
            pushing = false;
            Clear();
        }
    }
}
