/*
 * Shows a modal page for editing or creating a password or private-key credential and returns the
 * result to the caller. ShowAsync pushes the page and awaits a completion source. That source is
 * set exactly once, through CloseAsync, OnDisappearing or the pushing path. Save validates off the
 * UI thread before closing. Every exit path blanks the fields, and a cancelled lifetime always
 * yields null.
 */
using Dravonor.Core;
using Dravonor.Ssh;
using System.Runtime.ExceptionServices;

namespace Dravonor.App;

/// <summary>Full-page credential editor. Private keys are copied only to memory and are cleared when the view exits.</summary>
internal sealed class CredentialEditorPage : ContentPage
{
    private readonly CancellationToken lifetime;
    /// <summary>
    /// Continuations run asynchronously, so ShowAsync does not resume inline inside CloseAsync's
    /// TrySetResult.
    /// </summary>
    private readonly System.Threading.Tasks.TaskCompletionSource<Credential?> completion = new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Entry name = Field();
    private readonly Entry password = Field(true);
    private readonly Entry passphrase = Field(true);
    private readonly Editor privateKey = new() { IsVisible = false, MinimumHeightRequest = 160, TextColor = Colors.White, BackgroundColor = Color.FromArgb("152238"), IsSpellCheckEnabled = false, IsTextPredictionEnabled = false };
    /// <summary>
    /// closing marks that a result is being or has been produced. pushing is true while
    /// PushModalAsync is pending. validating blocks a second save while one is in flight.
    /// </summary>
    private bool closing, pushing, validating;
    private INavigation? owner;
    private Window? observedWindow;

    public CredentialEditorPage(Credential? source, int directCount, int jumpCount, CancellationToken lifetime)
    {
        this.lifetime = lifetime;
        // Editing keeps the source's Id, so the saved credential replaces it. A new credential
        // gets a fresh Guid.
        var id = source?.Id ?? Guid.NewGuid();
        Title = source is null ? "New credential" : "Edit credential";
        BackgroundColor = Color.FromArgb("0B1423");
        name.Text = source?.Name ?? "";
        // A stored password is loaded only for password credentials.
        password.Text = source?.Kind == CredentialKind.Password ? source.Password : "";
        privateKey.Text = source?.PrivateKey ?? "";
        passphrase.Text = source?.Passphrase ?? "";
        var kind = new Picker { TextColor = Colors.White, ItemsSource = new[] { "Password", "Private key" }, SelectedIndex = source?.Kind == CredentialKind.PrivateKey ? 1 : 0 };
        var passwordRow = Labeled("Password", password);
        var show = new CheckBox();
        // The key editor starts hidden and is shown only while the checkbox is ticked.
        show.CheckedChanged += (_, args) => privateKey.IsVisible = args.Value;
        var keyRows = new VerticalStackLayout { Spacing = 8, Children = { new HorizontalStackLayout { Children = { show, new Label { Text = "Show private key to paste or edit", VerticalOptions = LayoutOptions.Center, TextColor = Colors.LightSlateGray } } }, Labeled("Private key (PEM or OpenSSH)", privateKey), Labeled("Passphrase (optional)", passphrase) } };
        void UpdateKind() { passwordRow.IsVisible = kind.SelectedIndex == 0; keyRows.IsVisible = kind.SelectedIndex == 1; }
        kind.SelectedIndexChanged += (_, _) => UpdateKind();
        UpdateKind();
        var fields = new VerticalStackLayout { Spacing = 12, Children = { Labeled("Name", name), Labeled("Type", kind), passwordRow, keyRows } };
        var error = new Label { TextColor = Colors.OrangeRed };
        var save = new Button { Text = "Save credential", BackgroundColor = Color.FromArgb("256B83"), TextColor = Colors.White };
        save.Clicked += async (_, _) =>
        {
            // Ignores clicks while closing, while a validation is running, or after cancellation.
            if (closing || validating || lifetime.IsCancellationRequested) return;
            validating = true;
            fields.IsEnabled = false;
            save.IsEnabled = false;
            error.Text = "";
            try
            {
                // Index 0 builds a password credential. Otherwise it builds a key credential with
                // an empty password. Null field text becomes "".
                var next = kind.SelectedIndex == 0
                    ? new Credential(id, name.Text ?? "", password.Text ?? "", CredentialKind.Password)
                    : new Credential(id, name.Text ?? "", "", CredentialKind.PrivateKey, privateKey.Text ?? "", passphrase.Text ?? "");
                // The token only stops the task from starting. A cancelled start surfaces as
                // OperationCanceledException and closes with null.
                await Task.Run(() => SshCredential.Validate(next), lifetime);
                if (!closing && !lifetime.IsCancellationRequested) await CloseAsync(next);
            }
            catch (OperationCanceledException) { await CloseAsync(null); }
            catch (ArgumentException ex) { if (!closing) error.Text = ex.Message; }
            catch { if (!closing) error.Text = "The credential could not be validated. Check its format and try again."; }
            finally
            {
                validating = false;
                // Controls come back only if the page is not closing.
                fields.IsEnabled = save.IsEnabled = !closing;
            }
        };
        var cancel = new Button { Text = "Cancel", BackgroundColor = Color.FromArgb("1B2D43"), TextColor = Colors.White };
        cancel.Clicked += async (_, _) => await CloseAsync(null);
        Content = new ScrollView { Content = new VerticalStackLayout { Padding = 24, Spacing = 12, MaximumWidthRequest = 720, Children = { new Label { Text = Title, FontSize = 24, FontAttributes = FontAttributes.Bold, TextColor = Colors.White }, new Label { Text = $"{directCount} direct host references · {jumpCount} targets depend on these hosts as SSH jumps. Changes affect future connections; running sessions retain their current authentication. This does not rotate credentials on remote servers.", TextColor = Colors.LightSlateGray }, fields, error, new HorizontalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.End, Children = { cancel, save } } } } };
    }

    private static Entry Field(bool secret = false) => new() { IsPassword = secret, TextColor = Colors.White, BackgroundColor = Color.FromArgb("152238"), IsSpellCheckEnabled = false, IsTextPredictionEnabled = false };

    private static View Labeled(string label, View view)
    {
        SemanticProperties.SetDescription(view, label);
        return new VerticalStackLayout { Spacing = 4, Children = { new Label { Text = label, TextColor = Colors.LightSlateGray }, view } };
    }


    private void Clear()
    {
        name.Text = password.Text = passphrase.Text = privateKey.Text = "";
        privateKey.IsVisible = false;
    }

    private async Task CloseAsync(Credential? result)
    {
        if (closing) return;
        closing = true;
        Clear();
        // During a push the page may not be on the modal stack yet, so the result is forced to
        // null. ShowAsync then sees closing and pops the page afterward.
        if (pushing) { completion.TrySetResult(null); return; }
        // Pops only when this page is topmost on the owner's modal stack. A failed pop discards
        // the result.
        try { if (owner?.ModalStack.LastOrDefault() == this) await owner.PopModalAsync(); }
        catch { result = null; }
        completion.TrySetResult(lifetime.IsCancellationRequested ? null : result);
    }

    /// <summary>
    /// Returning true consumes the back press, and the close runs through the dispatcher.
    /// </summary>
    protected override bool OnBackButtonPressed() { Dispatcher.Dispatch(async () => await CloseAsync(null)); return true; }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The window is kept so the handlers are removed from the same instance in OnDisappearing.
        observedWindow = Window;
        if (observedWindow is not null)
        {
            observedWindow.Stopped += Stopped;
            observedWindow.Destroying += Stopped;
        }
    }

    private async void Stopped(object? sender, EventArgs args) => await CloseAsync(null);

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
        // If the page vanishes without CloseAsync, for example after being popped elsewhere, the
        // caller still receives null.
        if (!closing)
        {
            closing = true;
            completion.TrySetResult(null);
        }
    }

    public async Task<Credential?> ShowAsync(INavigation navigation)
    {
        lifetime.ThrowIfCancellationRequested();
        owner = navigation;
        pushing = true;
        // Cancellation can fire on any thread, so the close is dispatched. The registration is
        // disposed when ShowAsync returns.
        using var cancellation = lifetime.Register(() => Dispatcher.Dispatch(async () => await CloseAsync(null)));
        // If a close happened during the push, closing is reset so CloseAsync can run again and
        // pop the now-pushed page. The completion already holds null, so the result stays null.
        try { await navigation.PushModalAsync(this); pushing = false; if (closing || lifetime.IsCancellationRequested) { closing = false; await CloseAsync(null); } return await completion.Task; }
        finally { pushing = false; Clear(); }
    }
}
