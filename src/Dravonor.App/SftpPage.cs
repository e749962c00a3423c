/*
 * Runs a modal SFTP file browser for one host, reached directly or through a jump route, that
 * lists remote folders and runs uploads, downloads, text previews, renames, permission changes,
 * folder creation and deletes. Every command goes through RunAsync, which allows one operation at
 * a time, hands it a token linked to the page lifetime, and drops the session and listing when
 * that operation is canceled or fails. BrowseAsync stores each listing in the entries field, and
 * RenderEntries filters, sorts and pages it locally; a listing generation counter makes row
 * handlers and long modals ignore listings they did not start from. ShowAsync pushes the page and
 * connects, while CloseAsync and FinishCloseAsync tear it down in order: cancel tokens, dispose
 * pending and current sessions, wait for prompts and child pages to close, then pop.
 */
using System.IO;
using Dravonor.Core;
using Dravonor.Ssh;

namespace Dravonor.App;

public sealed class SftpPage : ContentPage
{
    private readonly Host host;
    private Credential? credential;
    /// <summary>
    /// Optional check that the host's connection settings still match; when it returns false, a
    /// connect is abandoned and a late connection is disposed. Clear sets it to null on close.
    /// </summary>
    private Func<bool>? connectionCurrent;
    private SshJumpRoute? jump;
    /// <summary>
    /// The caller's token. pageLifetime below is linked to it and is also canceled by this page on
    /// close, so cancelling either one ends every running operation.
    /// </summary>
    private readonly CancellationToken lifetime;
    private readonly CancellationTokenSource pageLifetime;
    /// <summary>
    /// Exists only when authentication prompts were requested; its Cancel and Dismissal are used to
    /// stop and then wait out any prompt before the page proceeds or closes.
    /// </summary>
    private readonly SshChallengeBroker? authentication;
    /// <summary>
    /// The connect task currently in flight, kept so CloseAsync can dispose a session that finishes
    /// connecting after teardown has started.
    /// </summary>
    private Task<SftpSession>? pendingConnection;
    /// <summary>
    /// Completes once ConnectAsync has waited for the authentication prompts to be dismissed;
    /// CloseAsync and ShowAsync await it so the page does not go away while a prompt is still on
    /// screen.
    /// </summary>
    private Task? authenticationDismissal;
    /// <summary>
    /// Completed by FinishCloseAsync after the pop attempt; ShowAsync awaits it, so the caller's
    /// await lasts until the page is gone. Continuations run asynchronously so completing it does
    /// not run the caller inline.
    /// </summary>
    private readonly TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Entry path, filter;
    private readonly Picker sort;
    /// <summary>
    /// Holds folder history, the current folder and temporary bookmarks. Visit, Back, Forward and
    /// Up only produce a request; BrowseAsync commits it after the server has listed the folder.
    /// </summary>
    private readonly RemoteDirectoryNavigation directoryNavigation = new();
    private readonly Button backDirectory, forwardDirectory, upDirectory, bookmarkDirectory, chooseBookmark;
    private readonly Label entryCount;
    /// <summary>
    /// Rows shown per page; also reused as the cap of 100 on checked downloads and on files per
    /// upload queue.
    /// </summary>
    private const int PageSize = 100;
    /// <summary>
    /// Full unfiltered listing of the current folder. Filter, sort and paging are all derived from
    /// it in memory without asking the server again.
    /// </summary>
    private IReadOnlyList<RemoteFile> entries = [];
    /// <summary>
    /// Zero-based index of the visible page within the filtered, sorted listing; RenderEntries
    /// clamps it into range.
    /// </summary>
    private int page;
    private SftpSession? session;
    private readonly Label status = new() { TextColor = Colors.LightSlateGray };
    /// <summary>
    /// FullPath of each row checked for download, compared ordinally. RenderEntries and
    /// ClearListing empty it, so any page, filter or sort change drops all checks.
    /// </summary>
    private readonly HashSet<string> downloadSelection = new(StringComparer.Ordinal);
    private readonly Label downloadSelectionCount = new() { TextColor = Colors.LightSlateGray };
    private readonly Label selection = new() { TextColor = Colors.White };
    private readonly VerticalStackLayout rows = new() { Spacing = 4 };
    /// <summary>
    /// Every button bound through BindCommand; SetBusy enables or disables them together while an
    /// operation runs.
    /// </summary>
    private readonly List<Button> commands = [];
    private readonly VerticalStackLayout transferResults = new() { Spacing = 6 };
    private readonly Button cancel = new() { Text = "Cancel operation", IsEnabled = false };
    private readonly Button actions = new() { Text = "Selected actions…", IsEnabled = false };
    private readonly Button previousPage = new() { Text = "Previous page" }, nextPage = new() { Text = "Next page" };
    private readonly ScrollView fileScroll = new();
    /// <summary>
    /// Maps each rendered entry to its name button so SelectEntry can move the highlight without
    /// re-rendering the rows.
    /// </summary>
    private readonly Dictionary<RemoteFile, Button> entryButtons = [];
    private RemoteFile? selected;
    /// <summary>
    /// The linked token source of the running operation. The Cancel button and CloseAsync cancel
    /// it; RunAsync resets it to null when that run ends.
    /// </summary>
    private CancellationTokenSource? operation;
    private INavigation? navigation;
    /// <summary>
    /// Completes when a child review or preview page has been dismissed; CloseAsync waits for it
    /// before popping this page.
    /// </summary>
    private Task? childDismissal;
    /// <summary>
    /// The window whose Stopped and Destroying events are subscribed, kept so exactly that
    /// subscription can later be removed.
    /// </summary>
    private Window? observedWindow;
    private string directory = "";
    /// <summary>
    /// busy marks a running operation, closing marks started teardown, pushing is true until
    /// PushModalAsync returns, finishing guards against a second pop, and shown makes ShowAsync
    /// usable once.
    /// </summary>
    private bool busy, closing, pushing, finishing, shown;
    /// <summary>
    /// runId changes when a run starts, when it ends and on close; callbacks capture it and drop
    /// their work once it differs. listingGeneration changes on every clear or render so handlers
    /// from an older listing do nothing.
    /// </summary>
    private long runId, listingGeneration;

    public SftpPage(Host host, Credential? credential, CancellationToken lifetime,
        SshJumpRoute? jump = null, bool authenticationPrompts = false, Func<bool>? connectionCurrent = null)
    {
        // Either a saved credential is given, or prompts are enabled for a host with no saved
        // credential id. For example, a null credential with prompts on but CredentialId set
        // throws, and a null credential with prompts off also throws.
        if (credential is null && (!authenticationPrompts || host.CredentialId is not null))
            throw new ArgumentException("A saved credential or explicit prompt-only target is required.");
        this.connectionCurrent = connectionCurrent;
        this.host = host;
        this.credential = credential;
        this.lifetime = lifetime;
        this.jump = jump;
        // Linked so the caller's cancellation reaches the page token, while CloseAsync can still
        // cancel the page token on its own.
        pageLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        if (authenticationPrompts) authentication = new(this);
        Title = "Files · " + host.Name;
        BackgroundColor = WorkspaceAppearance.Background;
        path = new() { Placeholder = "Remote directory", TextColor = Colors.White, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false };
        filter = new() { Placeholder = "Filter entries by name", TextColor = Colors.White, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false };
        sort = new() { Title = "Sort entries", TextColor = Colors.White };
        // RenderEntries and RefreshNavigation cast SelectedIndex straight to RemoteFileSort, so
        // these labels must stay in the same order as that enum's values.
        foreach (var value in new[] { "Name A–Z", "Name Z–A", "Size smallest first", "Size largest first", "Modified newest first", "Modified oldest first" })
            sort.Items.Add(value);
        sort.SelectedIndex = 0;
        backDirectory = new() { Text = "←" };
        forwardDirectory = new() { Text = "→" };
        upDirectory = new() { Text = "Parent" };
        bookmarkDirectory = new() { Text = "Bookmark folder" };
        chooseBookmark = new() { Text = "Temporary bookmarks…" };
        entryCount = new() { TextColor = Colors.LightSlateGray };
        // A filter change restarts at the first page and re-renders locally. It is ignored while
        // an operation runs or the page closes; SetBusy also disables the control then.
        filter.TextChanged += (_, _) =>
        {
            if (!busy && !closing)
            {
                page = 0;
                RenderEntries();
            }
        };
        // A new sort order restarts at the first page as well, because the old page index would
        // point at different rows.
        sort.SelectedIndexChanged += (_, _) =>
        {
            if (!busy && !closing)
            {
                page = 0;
                RenderEntries();
            }
        };
        previousPage.Clicked += (_, _) =>
        {
            if (!busy && !closing && page > 0)
            {
                page--;
                RenderEntries();
            }
        };
        // Checks nextPage.IsEnabled, which RefreshNavigation sets only when another page of
        // filtered rows exists, so a stale click cannot move past the last page.
        nextPage.Clicked += (_, _) =>
        {
            if (!busy && !closing && nextPage.IsEnabled)
            {
                page++;
                RenderEntries();
            }
        };
        StyleButton(previousPage);
        StyleButton(nextPage);
        var title = new Label
        {
            Text = "Files · " + host.Name + (jump is null ? "" : " · via " + jump.Host.Name),
            FontSize = 20,
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            MaxLines = 1,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        var controls = new HorizontalStackLayout { Spacing = 6 };
        // Local helper that creates a button, routes its click through RunAsync via BindCommand
        // and appends it to the horizontal command bar.
        Button Action(string title, Func<CancellationToken, Task> action)
        {
            var button = new Button { Text = title };
            BindCommand(button, action);
            controls.Add(button);
            return button;
        }
        Action("Upload…", UploadMenuAsync);
        Action("New folder…", CreateDirectoryAsync);
        // Checked downloads are offered only on Windows; DownloadFilesAsync repeats the platform
        // check before doing anything.
        if (OperatingSystem.IsWindows()) Action("Download checked…", DownloadFilesAsync);
        BindCommand(actions, SelectedActionsAsync);
        controls.Add(actions);
        // Toggling a bookmark is synchronous. An InvalidOperationException from ToggleBookmark is
        // shown as status instead of escaping, so RunAsync does not treat it as a failure and
        // disconnect.
        BindCommand(bookmarkDirectory, ct =>
        {
            RequireActive(ct);
            try
            {
                directoryNavigation.ToggleBookmark();
                status.Text = "Temporary bookmarks last until reconnect or closing this browser.";
            }
            catch (InvalidOperationException exception) { status.Text = exception.Message; }
            RefreshNavigation();
            return Task.CompletedTask;
        });
        controls.Add(bookmarkDirectory);
        BindCommand(chooseBookmark, ChooseBookmarkAsync);
        controls.Add(chooseBookmark);
        Action("Reconnect", ConnectAsync);
        // RequireActive after the alert makes a close or cancel that happened while the dialog was
        // open end this run as canceled.
        Action("Help", async ct =>
        {
            await DisplayAlertAsync("About this file browser",
                "A separate verified SSH connection. Downloads currently require Windows. " +
                "Canceled transfers may leave partial files. Deletion is permanent and never recursive. " +
                "Symbolic links cannot be modified here. The server resolves paths when operations run. " +
                "Bookmarks and history last only until reconnect or close.", "Close");
            RequireActive(ct);
        });
        // Back, Forward and Up each return a request that BrowseAsync commits only after the
        // server lists that folder, so a failed listing leaves the history where it was.
        BindCommand(backDirectory, ct => BrowseAsync(directoryNavigation.Back(), ct));
        BindCommand(forwardDirectory, ct => BrowseAsync(directoryNavigation.Forward(), ct));
        BindCommand(upDirectory, ct => BrowseAsync(directoryNavigation.Up(), ct));
        SemanticProperties.SetDescription(backDirectory, "Previous remote folder");
        SemanticProperties.SetDescription(forwardDirectory, "Next remote folder");
        var go = new Button { Text = "Go" };
        // Go and Enter both send the typed text through ListAsync, which validates it first;
        // Refresh re-lists the current directory.
        BindCommand(go, ct => ListAsync(path.Text ?? "", ct));
        var refresh = new Button { Text = "Refresh" };
        BindCommand(refresh, ct => ListAsync(directory, ct));
        // The Enter handler is not a bound button, so it calls RunAsync directly and still gets
        // the same busy and closing guard.
        path.Completed += async (_, _) => await RunAsync(ct => ListAsync(path.Text ?? "", ct));
        var navigation = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 4,
        };
        navigation.Add(backDirectory, 0);
        navigation.Add(forwardDirectory, 1);
        navigation.Add(upDirectory, 2);
        navigation.Add(path, 3);
        navigation.Add(go, 4);
        navigation.Add(refresh, 5);
        var listControls = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12,
        };
        listControls.Add(filter);
        listControls.Add(sort, 1);
        var pageControls = new HorizontalStackLayout { Spacing = 8 };
        pageControls.Children.Add(previousPage); pageControls.Children.Add(nextPage); pageControls.Children.Add(entryCount);
        // Cancel stops both an open authentication prompt and the running operation's token;
        // whichever is not active ignores the call through the null checks.
        cancel.Clicked += (_, _) =>
        {
            authentication?.Cancel();
            operation?.Cancel();
        };
        StyleButton(cancel);
        var exit = new Button { Text = "Back to workspace" };
        StyleButton(exit);
        exit.Clicked += async (_, _) => await CloseAsync();
        var body = new VerticalStackLayout { Spacing = 6 };
        body.Children.Add(title);
        body.Children.Add(navigation);
        body.Children.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = controls });
        body.Children.Add(listControls);
        body.Children.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = pageControls });
        // Shown only for prompt-enabled browsers, as a reminder that reconnecting can ask again.
        if (authenticationPrompts) body.Add(new Label
        {
            Text = "SSH authentication prompts enabled for this file browser; reconnect may ask again. Responses are not saved.",
            FontSize = 12,
            TextColor = Colors.LightSlateGray,
        });
        fileScroll.Content = rows;
        var results = new ScrollView { Content = transferResults, HeightRequest = 110, IsVisible = false };
        var showResults = new Button { Text = "Show transfer results" };
        StyleButton(showResults);
        showResults.Clicked += (_, _) =>
        {
            results.IsVisible = !results.IsVisible;
            showResults.Text = results.IsVisible ? "Hide transfer results" : "Show transfer results";
        };
        var actionButtons = new HorizontalStackLayout { Spacing = 6 };
        actionButtons.Children.Add(cancel); actionButtons.Children.Add(showResults); actionButtons.Children.Add(exit);
        selection.FontSize = 12;
        selection.LineBreakMode = LineBreakMode.TailTruncation;
        selection.MaxLines = 1;
        downloadSelectionCount.FontSize = 12;
        status.FontSize = 12;
        // Adding any result row reveals the results panel and updates the toggle text, so
        // transfers become visible without a click.
        transferResults.ChildAdded += (_, _) =>
        {
            results.IsVisible = true;
            showResults.Text = "Hide transfer results";
        };
        var content = new Grid
        {
            Padding = 8,
            RowSpacing = 6,
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
        };
        content.Add(body);
        content.Add(fileScroll, 0, 1);
        content.Add(new VerticalStackLayout { Spacing = 4, Children = { selection, downloadSelectionCount, new ScrollView { Content = status, HeightRequest = 52 }, results,
            new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = actionButtons } } }, 0, 2);
        Content = content;
        // With no session yet, this disables navigation, bookmarks and actions until the first
        // listing arrives.
        RefreshNavigation();
    }

    private static void StyleButton(Button button)
    {
        // Every styled button gets the same minimum height before the shared workspace command
        // styling is applied.
        button.MinimumHeightRequest = 44;
        WorkspaceAppearance.Command(button);
    }

    /// <summary>
    /// Registers the button in commands so SetBusy can disable it, and routes its click through
    /// RunAsync, which drops clicks while another operation is running.
    /// </summary>
    private void BindCommand(Button button, Func<CancellationToken, Task> action)
    {
        StyleButton(button);
        button.Clicked += async (_, _) => await RunAsync(action);
        commands.Add(button);
    }

    private async Task UploadMenuAsync(CancellationToken ct)
    {
        // A dismissed sheet returns a value that matches no case below, so nothing runs and the
        // run ends normally.
        var choice = await DisplayActionSheetAsync("Upload to " + directory, "Cancel", null,
            "One file…", "Multiple files…", "ZIP as new folder…");
        RequireActive(ct);
        switch (choice)
        {
            case "One file…": await UploadAsync(ct); break;
            case "Multiple files…": await UploadFilesAsync(ct); break;
            case "ZIP as new folder…": await UploadArchiveAsync(ct); break;
        }
    }

    private async Task SelectedActionsAsync(CancellationToken ct)
    {
        // Captures the selection and listing generation before the modal sheet, since the listing
        // can be replaced while the sheet is open. Symbolic links and special files get only
        // Details; other actions need a plain file or folder.
        var item = selected;
        var generation = listingGeneration;
        if (item is null) return;
        var options = new List<string> { "Details" };
        if (!item.IsSymbolicLink && (item.IsDirectory || item.IsRegularFile))
        {
            if (item.IsDirectory) options.Add("Open folder");
            if (item.IsRegularFile) options.Add("Preview text");
            if (OperatingSystem.IsWindows())
            {
                options.Add(item.IsDirectory ? "Download folder as ZIP…" : "Download…");
                if (item.IsRegularFile) options.Add("Resume download…");
            }
            options.Add("Rename…");
            // Permissions are offered only when the reported mode fits in the twelve bits 0xfff
            // covers, the same bound ChangePermissionsAsync checks before prompting.
            if (item.IsRegularFile && item.UnixPermissions is >= 0 and <= 0xfff)
                options.Add("Permissions…");
            options.Add("Delete…");
        }
        var choice = await DisplayActionSheetAsync(item.Name, "Cancel", null, [.. options]);
        RequireActive(ct);
        // A long modal can outlive its folder: never inherit a new selection.
        if (generation != listingGeneration || !ReferenceEquals(item, selected) ||
            !entries.Contains(item)) return;
        // The called methods read selected again; the check above guarantees it still refers to
        // the item this sheet was built for.
        switch (choice)
        {
            case "Details":
                await DisplayAlertAsync(item.Name, Describe(item), "Close");
                RequireActive(ct);
                break;
            case "Open folder": await ListAsync(item.FullPath, ct); break;
            case "Preview text": await PreviewTextAsync(ct); break;
            case "Download…": await DownloadAsync(ct); break;
            case "Resume download…": await ResumeDownloadAsync(ct); break;
            case "Download folder as ZIP…": await DownloadDirectoryAsync(ct); break;
            case "Rename…": await RenameAsync(ct); break;
            case "Permissions…": await ChangePermissionsAsync(ct); break;
            case "Delete…": await DeleteAsync(ct); break;
        }
    }

    /// <summary>
    /// Non-throwing form of RequireActive, used by callbacks and predicates that must quietly skip
    /// work instead of failing.
    /// </summary>
    private bool Active(CancellationToken ct) => !closing && !pageLifetime.IsCancellationRequested &&
                                                 !ct.IsCancellationRequested && !lifetime.IsCancellationRequested;
    /// <summary>
    /// Throws OperationCanceledException for a canceled token, a closing page or a canceled
    /// lifetime. Page or lifetime cancellation also cancels the run's linked source, so RunAsync
    /// treats these as cancellations and not failures.
    /// </summary>
    private void RequireActive(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (closing || pageLifetime.IsCancellationRequested || lifetime.IsCancellationRequested)
            throw new OperationCanceledException(ct);
    }
    /// <summary>
    /// After DisconnectAsync sets session to null, every operation that reads Connected throws
    /// InvalidOperationException, which RunAsync reports as a failed operation.
    /// </summary>
    private SftpSession Connected => session ?? throw new InvalidOperationException("Reconnect first.");

    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        // A click while another run is active, or while the page closes, is dropped rather than
        // queued.
        if (busy || closing || pageLifetime.IsCancellationRequested) return;
        busy = true;
        long id = ++runId;
        // Linked to the page token so closing cancels the running operation; the using declaration
        // disposes the source when RunAsync returns.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(pageLifetime.Token);
        operation = stop;
        SetBusy(true);
        try
        {
            await action(stop.Token);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested || closing)
        {
            // Cancellation can stop the session in the middle of an operation, so the session and
            // listing are dropped and the user must reconnect.
            await DisconnectAsync();
            if (!closing)
                status.Text = "Canceled. The operation may already have taken effect. Reconnect and inspect the directory before retrying; transferred files may be partial.";
        }
        catch (SftpDirectoryLimitException)
        {
            if (!closing)
            {
                path.Text = directory;
                status.Text = "Directory exceeds the 2,000-entry limit. The previous listing and navigation history were kept; choose a smaller directory.";
            }
        }
        catch (Exception)
        {
            // Any other exception, including the OperationCanceledException ConnectAsync throws
            // for changed host settings when no token was canceled, drops the session.
            await DisconnectAsync();
            if (!closing)
                status.Text = "Operation failed. Check permissions, the path, connectivity and the pinned host key. " +
                              "Reconnect and inspect the directory before retrying: the operation may already have taken effect and transfers may be partial.";
        }
        finally
        {
            // Only clears operation if it still belongs to this run.
            if (ReferenceEquals(operation, stop)) operation = null;
            // id differs when CloseAsync changed runId during the run; busy then stays set and the
            // controls stay disabled during teardown.
            if (id == runId)
            {
                ++runId; // invalidate synchronous progress posted while the operation is unwinding
                busy = false;
                if (!closing) SetBusy(false);
            }
        }
    }

    private void SetBusy(bool value)
    {
        // Passing true disables all bound commands, the path, filter, sort and the whole list, and
        // enables Cancel; false reverses each, and RefreshNavigation then recomputes navigation
        // from the busy flag.
        foreach (var command in commands) command.IsEnabled = !value;
        path.IsEnabled = !value;
        filter.IsEnabled = !value; sort.IsEnabled = !value; rows.IsEnabled = !value;
        cancel.IsEnabled = value;
        RefreshNavigation();
    }

    private async Task DisconnectAsync()
    {
        // The session field is cleared before disposal is awaited, so no operation can reach a
        // half-disposed session; disposal errors are ignored. Folder history is kept here;
        // ConnectAsync clears it separately.
        var disposing = session;
        session = null;
        ClearListing();
        directory = "";
        path.Text = "";
        RefreshNavigation();
        if (disposing is not null)
        {
            try { await disposing.DisposeAsync(); } catch (Exception) { }
        }
    }

    private async Task ConnectAsync(CancellationToken ct)
    {
        RequireActive(ct);
        await DisconnectAsync();
        // A new connection starts with empty history, and the selection, rows and path are wiped
        // before any network work.
        directoryNavigation.Clear();
        RefreshNavigation();
        selected = null; rows.Clear(); entryButtons.Clear(); selection.Text = ""; directory = ""; path.Text = "";
        status.Text = authentication is null ? "Connecting with the pinned SSH host key…" :
            "Connecting with the pinned SSH host key; authentication prompts are enabled…";
        RequireActive(ct);
        // A false result means host settings changed since the page opened. No token is canceled,
        // so RunAsync reports this as a failed operation and disconnects.
        if (connectionCurrent?.Invoke() == false)
            throw new OperationCanceledException("Host connection settings changed; reopen Files.");
        // Uses the saved credential when one was given; otherwise null is allowed only for a
        // prompt-only host. For example, no credential, prompts on and CredentialId null yields
        // null, while a host with a CredentialId but no credential throws.
        var target = credential ?? (authentication is not null && host.CredentialId is null
            ? null : throw new ArgumentException("This connection requires a saved SSH credential."));
        // Any close or new run changes runId, so comparing against attempt rejects prompts and
        // late completions that belong to this abandoned connect.
        var attempt = runId;
        // A completion source exists only when prompts can appear; it is published so CloseAsync
        // can wait until this attempt's prompts are gone.
        var dismissed = authentication is null ? null :
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (dismissed is not null) authenticationDismissal = dismissed.Task;
        try
        {
            // The predicate lets the broker check, before showing a prompt, that the page is
            // active, this attempt is current and the host settings still match.
            var interaction = authentication?.CreateInteraction(ct, () =>
                Active(ct) && attempt == runId && (connectionCurrent?.Invoke() ?? true));
            // Stored in a field so CloseAsync can dispose a session that completes after teardown
            // begins.
            pendingConnection = SftpSession.ConnectAsync(host, target, ct, jump, interaction);
            var next = await pendingConnection;
            // Late SSH completion cannot resurrect an abandoned page reconnect.
            if (!Active(ct) || attempt != runId || connectionCurrent?.Invoke() == false)
            {
                await next.DisposeAsync();
                throw new OperationCanceledException(ct);
            }
            session = next;
            directory = next.WorkingDirectory;
            path.Text = directory;
        }
        finally
        {
            pendingConnection = null;
            // Runs on success, failure and cancel: clears the pending task, cancels remaining
            // prompts and waits for their dismissal, then completes dismissed so waiters in
            // CloseAsync resume.
            authentication?.Cancel();
            try { if (authentication is not null) await authentication.Dismissal; }
            finally
            {
                dismissed?.TrySetResult();
                // Only clears the field if no newer connect attempt has replaced it with its own
                // task.
                if (dismissed is not null && ReferenceEquals(authenticationDismissal, dismissed.Task))
                    authenticationDismissal = null;
            }
        }
        // Lists the server's working directory; through ListAsync it becomes the first history
        // entry.
        await ListAsync(directory, ct);
    }

    private Task ListAsync(string destination, CancellationToken ct)
    {
        // Typed paths are validated before any request. Invalid input restores the path box and
        // returns a completed task instead of throwing, so the session and the history stay as
        // they were.
        RequireActive(ct);
        if (!RemoteDirectoryNavigation.ValidRequestPath(destination))
        {
            path.Text = directory;
            status.Text = "Enter an absolute remote directory path of at most 4,096 characters without control characters. The previous listing and navigation history were kept.";
            return Task.CompletedTask;
        }
        return BrowseAsync(directoryNavigation.Visit(destination), ct);
    }

    private async Task BrowseAsync(RemoteDirectoryNavigation.Request request, CancellationToken ct)
    {
        RequireActive(ct);
        RemoteDirectorySnapshot snapshot;
        // Missing folders and permission denials keep the current listing and history. Any other
        // exception propagates to RunAsync, which disconnects.
        try { snapshot = await Connected.BrowseDirectoryAsync(request.Path, ct); }
        catch (Exception exception) when (exception is Renci.SshNet.Common.SftpPathNotFoundException or
                                                         Renci.SshNet.Common.SftpPermissionDeniedException)
        {
            RequireActive(ct);
            path.Text = directory;
            status.Text = "Directory unavailable or access denied. The previous listing and navigation history were kept.";
            return;
        }
        RequireActive(ct);
        // Commits with the server-reported snapshot path, which then replaces whatever was typed
        // in the path box, and only after the listing succeeded.
        directoryNavigation.Commit(request, snapshot.Path);
        // ClearListing bumps the generation before the new rows are built, so handlers on old rows
        // stop acting.
        ClearListing();
        directory = snapshot.Path;
        path.Text = directory;
        entries = snapshot.Files;
        RenderEntries();
        RefreshNavigation();
        status.Text = $"{entries.Count:N0} entries · {directory}";
    }

    private void RefreshNavigation()
    {
        // Navigation needs an idle page with a live session. Up is disabled at the root "/", and
        // the bookmark button text reflects whether the current folder is already bookmarked.
        var available = !busy && !closing && session is not null;
        backDirectory.IsEnabled = available && directoryNavigation.CanBack;
        forwardDirectory.IsEnabled = available && directoryNavigation.CanForward;
        upDirectory.IsEnabled = available && directoryNavigation.Current is { } current && current != "/";
        bookmarkDirectory.IsEnabled = available && directoryNavigation.Current is not null;
        chooseBookmark.IsEnabled = available && directoryNavigation.Bookmarks.Count > 0;
        bookmarkDirectory.Text = directoryNavigation.Current is { } bookmarked && directoryNavigation.Bookmarks.Contains(bookmarked)
            ? "Remove folder bookmark" : "Bookmark folder";
        actions.IsEnabled = available && selected is not null;
        previousPage.IsEnabled = !busy && !closing && page > 0;
        // Re-runs the same filter and sort as RenderEntries only to count rows. With 250 matches
        // on page index 1, 2 × 100 = 200 < 250 enables Next; on page index 2, 300 < 250 disables
        // it.
        var filtered = RemoteFileListing.Order(entries,
            Enum.IsDefined(typeof(RemoteFileSort), sort.SelectedIndex) ? (RemoteFileSort)sort.SelectedIndex : RemoteFileSort.NameAscending,
            filter.Text?.Trim() ?? "").Length;
        nextPage.IsEnabled = !busy && !closing && (page + 1) * PageSize < filtered;
    }

    private async Task ChooseBookmarkAsync(CancellationToken ct)
    {
        RequireActive(ct);
        // Bookmarks are shown in ordinal order; an empty set returns before any sheet appears.
        var destinations = directoryNavigation.Bookmarks.OrderBy(v => v, StringComparer.Ordinal).ToArray();
        if (destinations.Length == 0) return;
        var choice = await DisplayActionSheetAsync("Temporary folder bookmarks", "Cancel", "Clear bookmarks", destinations);
        RequireActive(ct);
        // "Clear bookmarks" is the sheet's destructive button. Any other answer is browsed only if
        // it is still a bookmark, so Cancel or a dismissed sheet does nothing.
        if (choice == "Clear bookmarks")
        {
            directoryNavigation.ClearBookmarks();
            RefreshNavigation();
        }
        else if (choice is not null && choice != "Cancel" &&
            directoryNavigation.Bookmarks.Contains(choice))
            await ListAsync(choice, ct);
    }

    private void ClearListing()
    {
        // Resets paging, checks and selection and bumps the generation, so row handlers and open
        // action sheets tied to the old listing do nothing.
        page = 0;
        actions.IsEnabled = false;
        ++listingGeneration;
        downloadSelection.Clear(); downloadSelectionCount.Text = "";
        entries = [];
        selected = null;
        rows.Clear();
        entryButtons.Clear();
        selection.Text = "";
        entryCount.Text = "";
    }

    private void RenderEntries()
    {
        // Each render gets its own generation, captured by that render's row handlers; any later
        // clear or render turns those handlers into no-ops.
        var generation = ++listingGeneration;
        downloadSelection.Clear();
        // Each render clears all download checks, so checks never span pages or filters.
        downloadSelectionCount.Text = OperatingSystem.IsWindows()
            ? "Check files to download · Page, filter or sort changes clear checks." : "Downloads require Windows.";
        selected = null;
        actions.IsEnabled = false;
        selection.Text = "Select a file for actions; open a folder to browse.";
        rows.Clear();
        entryButtons.Clear();
        var matching = filter.Text?.Trim() ?? "";
        var order = Enum.IsDefined(typeof(RemoteFileSort), sort.SelectedIndex) ? (RemoteFileSort)sort.SelectedIndex : RemoteFileSort.NameAscending;
        var ordered = RemoteFileListing.Order(entries, order, matching);
        // With 250 matches the last page index is 249 / 100 = 2 and the page count is (250 + 99) /
        // 100 = 3. With no matches, both integer divisions give 0, so the page is 0 and the label
        // reads Page 1 / 1.
        page = Math.Clamp(page, 0, Math.Max(0, (ordered.Length - 1) / PageSize));
        entryCount.Text = $"{ordered.Length:N0} of {entries.Count:N0} entries · Page {page + 1} / {Math.Max(1, (ordered.Length + PageSize - 1) / PageSize)}";
        RefreshNavigation();
        // Paging buttons show only when there is more than one page.
        previousPage.IsVisible = nextPage.IsVisible = ordered.Length > PageSize;
        // Each render scrolls back to the top; the scroll task is not awaited.
        _ = fileScroll.ScrollToAsync(0, 0, false);
        // Without a session, reconnecting is suggested; otherwise the message tells an empty
        // folder apart from a filter that matched nothing.
        if (ordered.Length == 0) rows.Add(new Label
        {
            Text = session is null ? "Reconnect to browse files." : entries.Count == 0 ? "This folder is empty." : "No entries match this filter.",
            TextColor = Colors.LightSlateGray, Margin = 12,
        });
        foreach (var item in ordered.Skip(page * PageSize).Take(PageSize))
        {
            var row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                ColumnSpacing = 6,
            };
            var name = new Button { Text = item.Name, HorizontalOptions = LayoutOptions.Fill };
            // Folders show no size; a negative Length means the server did not report a size.
            var details = TypeLabel(item) + (item.IsDirectory ? "" :
                item.Length >= 0 ? $" · {item.Length:N0} bytes" : " · size not reported");
            StyleButton(name);
            name.LineBreakMode = LineBreakMode.TailTruncation;
            ToolTipProperties.SetText(name, item.FullPath);
            entryButtons[item] = name;
            SemanticProperties.SetDescription(name, "Select " + item.Name);
            name.Clicked += (_, _) =>
            {
                // A name click only selects. The guards drop clicks from a stale render, during a
                // run or after close, and for items that are no longer in the listing.
                if (!busy && generation == listingGeneration &&
                    Active(pageLifetime.Token) && entries.Contains(item)) SelectEntry(item);
            };
            // The checkbox is visible only on Windows and enabled only for regular files that are
            // neither folders nor symbolic links.
            var check = new CheckBox { IsVisible = OperatingSystem.IsWindows(),
                IsEnabled = item.IsRegularFile && !item.IsDirectory && !item.IsSymbolicLink };
            SemanticProperties.SetDescription(check, "Queue download of " + item.Name);
            check.CheckedChanged += (_, args) =>
            {
                if (busy || generation != listingGeneration || !Active(pageLifetime.Token) ||
                    !entries.Contains(item)) return;
                if (args.Value)
                {
                    // When 100 files are already checked, the 101st check is reverted. The revert
                    // raises CheckedChanged again with false, and its Remove finds nothing to
                    // remove.
                    if (downloadSelection.Count >= PageSize)
                    {
                        check.IsChecked = false;
                        status.Text = "Check at most 100 files.";
                        return;
                    }
                    downloadSelection.Add(item.FullPath);
                }
                else downloadSelection.Remove(item.FullPath);
                downloadSelectionCount.Text = $"{downloadSelection.Count} checked · Page, filter or sort changes clear checks.";
            };
            row.Add(check, 0);
            var open = WorkspaceAppearance.LibraryRow(name, details);
            ToolTipProperties.SetText(name, item.FullPath + " · " + details);
            SemanticProperties.SetDescription(name, "Select " + item.Name + ". " + details);
            row.Add(open, 1);
            // Only real folders get an Open button; symbolic links are never followed from here.
            if (item.IsDirectory && !item.IsSymbolicLink)
            {
                var button = new Button { Text = "Open" };
                StyleButton(button);
                SemanticProperties.SetDescription(button, "Open folder " + item.Name);
                button.Clicked += async (_, _) =>
                {
                    if (busy || generation != listingGeneration || !Active(pageLifetime.Token) || !entries.Contains(item)) return;
                    await RunAsync(ct => ListAsync(item.FullPath, ct));
                };
                row.Add(button, 2);
            }
            var actionButton = new Button { Text = "⋯" };
            StyleButton(actionButton);
            SemanticProperties.SetDescription(actionButton, "Actions for " + item.Name);
            // The ⋯ button selects its row first, then opens the action sheet through RunAsync, so
            // the sheet acts on this row.
            actionButton.Clicked += async (_, _) =>
            {
                if (busy || generation != listingGeneration || !Active(pageLifetime.Token) || !entries.Contains(item)) return;
                SelectEntry(item);
                await RunAsync(SelectedActionsAsync);
            };
            // The row grid defines three columns; this adds a fourth for the action button.
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.Add(actionButton, 3);
            rows.Add(row);
        }
    }

    private void SelectEntry(RemoteFile item)
    {
        // Updates the selection text and restyles every visible name button so only the selected
        // one is highlighted and bold.
        selected = item;
        selection.Text = TypeLabel(item) + " · " + item.FullPath;
        foreach (var pair in entryButtons)
        {
            var active = ReferenceEquals(pair.Key, item);
            pair.Value.BackgroundColor = active ? WorkspaceAppearance.Selected : Colors.Transparent;
            pair.Value.FontAttributes = active ? FontAttributes.Bold : FontAttributes.None;
        }
        // Actions are enabled only when no run is active and the page is not closing.
        actions.IsEnabled = !busy && !closing;
    }

    /// <summary>
    /// Symbolic link is tested first, so a link to a folder reads as a link; Kind is consulted only
    /// for entries that are neither link, folder nor regular file.
    /// </summary>
    private static string TypeLabel(RemoteFile file) => file.IsSymbolicLink
        ? "Symbolic link"
        : file.IsDirectory ? "Folder"
        : file.IsRegularFile ? "File"
        : file.Kind switch
        {
            RemoteFileKind.Socket => "Socket",
            RemoteFileKind.NamedPipe => "Named pipe",
            RemoteFileKind.BlockDevice => "Block device",
            RemoteFileKind.CharacterDevice => "Character device",
            _ => "Other / type not reported",
        };

    /// <summary>
    /// Times are shown in UTC and numbers are formatted with the invariant culture, so the text
    /// does not change with the local culture; missing values read "not reported".
    /// </summary>
    private static string Describe(RemoteFile file) =>
        $"Selected: {file.FullPath}\nType: {TypeLabel(file)} · Size: {(file.Length < 0 ? "not reported" : $"{file.Length:N0} bytes")}\n" +
        $"Modified (UTC): {file.LastModifiedUtc?.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? "not reported"}\n" +
        $"Unix permissions: {(file.UnixPermissions is not { } mode ? "not reported" : RemoteFileListing.FormatPermissions(mode))}\n" +
        $"Owner UID: {file.UserId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "not reported"} · " +
        $"Group GID: {file.GroupId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "not reported"}\n" +
        "Server-reported listing snapshot; Refresh to update. Link details describe the link, not its target. " +
        "Unix mode bits do not include ACLs or establish your effective access.";

    private IProgress<long> Progress(string action, CancellationToken ct)
    {
        // Captures the current runId; once the run ends and bumps runId, late progress reports are
        // ignored instead of overwriting the final status.
        var id = runId;
        long last = 0;
        return new Progress<long>(bytes =>
        {
            long now = Environment.TickCount64;
            // Throttled to one update per 100 ms. last starts at zero, so the first report
            // normally shows at once; later reports within 100 ms of the previous update are
            // dropped.
            if (!busy || !Active(ct) || id != runId || now - last < 100) return;
            last = now;
            status.Text = $"{action}: {bytes:N0} bytes transferred…";
        });
    }

    private async Task UploadAsync(CancellationToken ct)
    {
        // Session and folder are captured before the first await, so the upload targets the folder
        // the user started from even though the picker is modal.
        var connected = Connected;
        var destination = directory;
        var file = await FilePicker.Default.PickAsync(new() { PickerTitle = "Choose a file to upload" });
        RequireActive(ct);
        if (file is null) return;
        var name = await DisplayPromptAsync("Upload filename", "Enter a single remote filename.",
            "OK", "Cancel", initialValue: Path.GetFileName(file.FileName));
        RequireActive(ct);
        if (name is null) return;
        if (!ValidName(name))
        {
            status.Text = "Use a filename without path separators, control characters, or . / .. names.";
            return;
        }
        var remote = Join(destination, name);
        // The folder is listed again rather than read from the cached entries, so the existence
        // check reflects the server now; an existing folder or link is never replaced.
        var reviewed = await connected.ListAsync(destination, ct);
        RequireActive(ct);
        var existing = reviewed.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal));
        if (existing is { IsDirectory: true } or { IsSymbolicLink: true })
        {
            status.Text = "Cannot replace a directory or symbolic link.";
            return;
        }
        // An existing regular file switches the dialog to an overwrite confirmation and passes
        // true to UploadAsync; otherwise a new file is created.
        var overwrite = existing is not null;
        var title = overwrite ? "Overwrite remote file?" : "Upload file?";
        var message = $"{file.FileName}\n→ {remote}\n\n" +
            (overwrite
                ? "Existing remote contents will be replaced. The server resolves the destination path when the transfer starts."
                : "A new remote file will be created.");
        if (!await DisplayAlertAsync(title, message, overwrite ? "Overwrite" : "Upload", "Cancel")) return;
        RequireActive(ct);
        // The local stream is disposed when the method returns, after the relisting.
        using var source = await file.OpenReadAsync();
        RequireActive(ct);
        await connected.UploadAsync(source, remote, overwrite, Progress("Uploading", ct), ct);
        RequireActive(ct);
        // Relisting can reset status, so the success message is written after it.
        await ListAsync(destination, ct);
        status.Text = "Upload completed.";
    }

    private async Task UploadArchiveAsync(CancellationToken ct)
    {
        RequireActive(ct);
        var connected = Connected;
        var destination = directory;
        var file = await FilePicker.Default.PickAsync(new() { PickerTitle = "Choose a ZIP to upload as a new folder" });
        RequireActive(ct);
        if (file is null) return;
        status.Text = "Validating ZIP: 16 MiB compressed, 64 MiB expanded, 256 entries, 16 levels…";
        ArchiveUploadPlan plan;
        try
        {
            using var source = await file.OpenReadAsync();
            // Parsing and validation of the ZIP run on the thread pool; only IO, invalid-data and
            // not-supported errors are shown as a rejection, and other exceptions reach RunAsync.
            plan = await Task.Run(() => ArchiveUploadPlan.BuildAsync(source, ct), ct);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or NotSupportedException)
        {
            RequireActive(ct);
            status.Text = "ZIP rejected before upload: " + exception.Message;
            return;
        }
        RequireActive(ct);
        var name = await DisplayPromptAsync("New remote folder", "All reviewed ZIP contents go inside this new folder. Existing folders cannot be reused.",
            "OK", "Cancel", initialValue: Path.GetFileNameWithoutExtension(file.FileName));
        RequireActive(ct);
        if (name is null) return;
        // The new folder name must pass the same Windows-safe name check used for local downloads.
        if (!LocalDownloadName.IsValid(name))
        {
            status.Text = "Choose a single Windows-safe folder name.";
            return;
        }
        var remote = Join(destination, name);
        // Requires a canonical current folder and a joined path of at most 2048 characters before
        // anything is created.
        if (!RemoteDirectoryNavigation.IsCanonicalPath(destination) || remote.Length > 2048)
        {
            status.Text = "Open a shorter canonical absolute directory first.";
            return;
        }
        var reviewed = await connected.ListAsync(destination, ct);
        RequireActive(ct);
        // The name comparison ignores case, so "Data" is refused when "data" already exists.
        if (reviewed.Any(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            status.Text = "That folder name already exists. Choose a new name.";
            return;
        }
        string text = $"Host: {host.Name} ({host.Address}:{host.Port})\nRoute: " +
            (jump is null ? "Direct SSH" : $"via {jump.Host.Name} ({jump.Host.Address}:{jump.Host.Port})") +
            $"\nZIP: {file.FileName}\nNew remote folder: {remote}\n{plan.Entries.Count} entries · {plan.TotalBytes:N0} bytes\n\n" +
            string.Join("\n", plan.Entries.Select(e => $"{remote}/{e.Path} · {(e.IsDirectory ? "directory" : e.Length.ToString("N0") + " bytes")}")) +
            "\n\nUploads exactly the validated contents held in memory, sequentially. New folders/files only; no overwrite, links, special files, permission restoration or automatic retry. The remote parent must remain trusted: path checks and creation are not atomic. Cancellation/failure leaves a PARTIAL TREE, retained for manual inspection/deletion. Never retry into that folder; choose a new name.";
        // Publishes the review page's lifetime so CloseAsync waits for it to close; the finally
        // clears the field only if no newer child replaced it.
        var childDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        childDismissal = childDone.Task;
        bool approved;
        try
        {
            approved = await new SftpUploadReviewPage(text, true, ct, false).ShowAsync(Navigation);
        }
        finally
        {
            childDone.TrySetResult();
            if (ReferenceEquals(childDismissal, childDone.Task)) childDismissal = null;
        }
        RequireActive(ct);
        if (!approved) return;
        transferResults.Clear();
        var result = new Label { Text = remote + "\nUploading…", TextColor = Colors.LightSlateGray };
        transferResults.Add(result);
        try
        {
            // On any failure the partial tree is reported and the session dropped. The exception
            // is rethrown, so RunAsync's handlers also run, disconnect again and write their own
            // status.
            await connected.UploadArchiveAsync(plan, remote, Progress("Uploading ZIP tree", ct), ct);
            RequireActive(ct);
            await ListAsync(destination, ct);
            result.Text = $"{remote}\nCompleted · {plan.Entries.Count} entries · {plan.TotalBytes:N0} bytes";
            status.Text = "ZIP tree upload completed.";
        }
        catch (Exception)
        {
            await DisconnectAsync();
            if (!closing)
            {
                result.Text = remote + "\nPARTIAL TREE may remain. Inspect manually; no recursive cleanup was attempted.";
                status.Text = "ZIP upload stopped. Reconnect and inspect the new folder before retrying with a new name.";
            }
            throw;
        }
    }

    private async Task UploadFilesAsync(CancellationToken ct)
    {
        RequireActive(ct);
        var connected = Connected;
        var destination = directory;
        // Captured so queue progress from this run is ignored after the run ends.
        var id = runId;
        var picked = await FilePicker.Default.PickMultipleAsync(new() { PickerTitle = "Choose up to 100 files to upload" });
        RequireActive(ct);
        // Taking at most 101 files is enough to tell whether more than 100 were picked without
        // copying the whole selection.
        var files = picked?.Take(PageSize + 1).ToArray() ?? [];
        if (files.Length == 0) return;
        if (files.Length > PageSize) { status.Text = "Select at most 100 files per upload queue."; return; }
        if (files.Any(file => !ValidName(file.FileName)))
        {
            status.Text = "Every file must have a single filename of at most 255 characters, without separators, control characters, or . / .. names.";
            return;
        }
        // Duplicate picked filenames are refused, since each would map to the same remote path.
        if (files.Select(file => file.FileName).Distinct(StringComparer.Ordinal).Count() != files.Length)
        {
            status.Text = "Selected files contain duplicate remote filenames. Choose files with distinct names.";
            return;
        }
        // The destination must be absolute, at most 3,840 characters, with no control characters,
        // empty, "." or ".." segments. "/a//b" splits into a, "", b and is refused; "/" is
        // accepted on its own.
        if (!destination.StartsWith('/') || destination.Length > 3840 ||
            destination.Any(char.IsControl) || (destination != "/" && destination[1..].Split('/')
            .Any(part => part is "" or "." or "..")))
        {
            status.Text = "Open an absolute directory without repeated separators or . / .. segments before queuing uploads (maximum 3,840 characters).";
            return;
        }
        var reviewed = await connected.ListAsync(destination, ct);
        RequireActive(ct);
        // Names that exist now are marked as skipped and are never attempted; the upload itself is
        // also requested without overwrite.
        var existing = new HashSet<string>(reviewed.Select(file => file.Name), StringComparer.Ordinal);
        var plan = files.Select(file => (File: file,
            Item: new FileTransferItem(Guid.NewGuid(), file.FileName, Join(destination, file.FileName)),
            Skip: existing.Contains(file.FileName))).ToArray();
        var preview = "Host: " + host.Name + " (" + host.Address + ":" + host.Port + ")" +
            "\nRoute: " + (jump is null ? "Direct SSH" : $"via {jump.Host.Name} ({jump.Host.Address}:{jump.Host.Port})") +
            "\nDirectory: " + destination + "\n\n" +
            string.Join("\n\n", plan.Select(entry =>
                $"{(entry.Skip ? "SKIP — remote name already exists" : "UPLOAD — create new file")}\n{entry.Item.SourceName}\n→ {entry.Item.DestinationPath}")) +
            "\n\nExisting names are never replaced. Files that appear after this review fail exclusive creation. The server resolves paths when each transfer starts. Uploads run one at a time and stop at the first failure or cancellation; attempted files may be partial. No automatic retry, background transfer or resume.";
        var childDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        childDismissal = childDone.Task;
        bool approved;
        try
        {
            // The second argument is true only when at least one file will be uploaded.
            approved = await new SftpUploadReviewPage(preview,
                plan.Any(entry => !entry.Skip), ct, false).ShowAsync(Navigation);
        }
        finally
        {
            childDone.TrySetResult();
            if (ReferenceEquals(childDismissal, childDone.Task)) childDismissal = null;
        }
        RequireActive(ct);
        if (!approved) return;
        transferResults.Clear();
        var labels = new Dictionary<Guid, Label>();
        transferResults.Add(new Label { Text = "Upload queue · " + destination, TextColor = Colors.White, FontAttributes = FontAttributes.Bold });
        foreach (var entry in plan)
        {
            var label = new Label { TextColor = Colors.LightSlateGray };
            label.Text = entry.Skip
                ? entry.Item.DestinationPath + "\nSkipped — remote name already exists; never attempted."
                : TransferText(entry.Item, FileTransferState.Pending, 0);
            transferResults.Add(label);
            labels.Add(entry.Item.Id, label);
        }
        var sources = plan.Where(entry => !entry.Skip).ToDictionary(entry => entry.Item.Id, entry => entry.File);
        var items = plan.Where(entry => !entry.Skip).Select(entry => entry.Item).ToArray();
        // When every file was skipped, the labels already show the outcome and nothing is
        // uploaded.
        if (items.Length == 0) return;
        var queueFinished = false;
        // Files run through FileTransferQueue; each opens its local source stream only when its
        // turn comes and disposes it after that upload.
        var result = await FileTransferQueue.RunAsync(items, async (item, progress, token) =>
        {
            RequireActive(token);
            using var source = await sources[item.Id].OpenReadAsync();
            RequireActive(token);
            await connected.UploadAsync(source, item.DestinationPath, false, progress, token);
        }, ct, transfer => Dispatcher.Dispatch(() =>
        {
            // State updates are dispatched to the UI thread and dropped after the queue returns,
            // after close, or once another run has started.
            if (queueFinished || !busy || !Active(ct) || id != runId) return;
            var item = items.First(item => item.Id == transfer.ItemId);
            labels[item.Id].Text = TransferText(item, transfer.State, transfer.BytesTransferred);
        }));
        // Set before the final labels are written, so a progress update that is dispatched later
        // cannot overwrite them.
        queueFinished = true;
        if (closing || lifetime.IsCancellationRequested || id != runId) return;
        foreach (var item in result) labels[item.Item.Id].Text = TransferText(item.Item, item.State, item.BytesTransferred);
        // The folder is relisted only when every queued item completed; otherwise the session is
        // dropped and the per-file results stay visible.
        if (result.All(item => item.State == FileTransferState.Completed))
        {
            RequireActive(ct);
            await ListAsync(destination, ct);
            status.Text = $"Upload queue complete: {result.Length} uploaded, {plan.Length - result.Length} skipped.";
        }
        else
        {
            await DisconnectAsync();
            if (!closing) status.Text = "Upload queue stopped. Results remain below. Attempted files may be partial; reconnect and inspect before starting a new queue. Files marked not started were never attempted.";
        }
    }

    /// <summary>
    /// Terminal failure states get explicit wording; any other state, such as pending, shows its
    /// enum name.
    /// </summary>
    private static string TransferText(FileTransferItem item, FileTransferState state, long bytes) =>
        item.DestinationPath + "\n" +
        (state switch
        {
            FileTransferState.NotStarted => "Not started — never attempted",
            FileTransferState.Failed => "Failed — may be partial",
            FileTransferState.Canceled => "Canceled — may be partial",
            _ => state.ToString(),
        }) + " · " + bytes.ToString("N0") + " bytes";

    private async Task PreviewTextAsync(CancellationToken ct)
    {
        RequireActive(ct);
        var item = selected;
        // Only regular files that are neither folders nor links can be previewed; the check reads
        // selected again.
        if (item is null || !item.IsRegularFile || item.IsDirectory || item.IsSymbolicLink)
        {
            status.Text = "Select a regular file to preview. Folders and symbolic links cannot be previewed here.";
            return;
        }
        var connected = Connected;
        status.Text = "Reading a bounded text snapshot…";
        var preview = await connected.PreviewTextAsync(item.FullPath, ct);
        RequireActive(ct);
        var target = "Host: " + host.Name + " (" + host.Address + ":" + host.Port + ")" +
            (jump is null ? "\nRoute: Direct SSH" : $"\nRoute: via {jump.Host.Name} ({jump.Host.Address}:{jump.Host.Port})") +
            "\nFile: " + item.FullPath;
        var childDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        childDismissal = childDone.Task;
        // The preview page shows a one-time snapshot; its lifetime is tracked so CloseAsync waits
        // for it to close.
        try { await new SftpTextPreviewPage(target, preview, ct).ShowAsync(Navigation); }
        finally
        {
            childDone.TrySetResult();
            if (ReferenceEquals(childDismissal, childDone.Task)) childDismissal = null;
        }
        RequireActive(ct);
        status.Text = "Preview closed. Reopen it to read a newer snapshot.";
    }

    private async Task DownloadAsync(CancellationToken ct)
    {
        var connected = Connected;
        var file = selected;
        if (file is null || file.IsDirectory || file.IsSymbolicLink)
        {
            status.Text = "Select a regular file to download.";
            return;
        }
        // On any platform other than WinUI, the method stops before a dialog appears.
        if (DeviceInfo.Platform != DevicePlatform.WinUI)
        {
            status.Text = "Download destination selection is currently available on Windows only.";
            return;
        }
        if (!await DisplayAlertAsync("Download remote file?", file.FullPath +
            "\n\nChoose the local destination next. Interrupted downloads can leave partial local files.", "Choose destination", "Cancel")) return;
        RequireActive(ct);
        // The picked destination stream is disposed at method end; null means the picker was
        // cancelled.
        using var destination = await LocalTransferFile.PickDestinationAsync(file.Name, ct);
        RequireActive(ct);
        if (destination is null) return;
        await connected.DownloadAsync(file.FullPath, destination, Progress("Downloading", ct), ct);
        // The stream is flushed before success is reported.
        await destination.FlushAsync(ct);
        RequireActive(ct);
        status.Text = "Download completed.";
    }

    private async Task ResumeDownloadAsync(CancellationToken ct)
    {
        RequireActive(ct);
        if (DeviceInfo.Platform != DevicePlatform.WinUI)
        {
            status.Text = "Resuming local downloads currently requires Windows.";
            return;
        }
        var connected = Connected;
        var remote = selected;
        // Only regular files with a reported size of at most 256 MiB can resume; a negative size
        // means not reported and is refused.
        if (remote is null || !remote.IsRegularFile || remote.IsDirectory || remote.IsSymbolicLink ||
            remote.Length is < 0 or > 268435456)
        {
            status.Text = "Choose a regular remote file of at most 256 MiB to resume.";
            return;
        }
        // The picker receives RequireActive as a callback so that it can end the run if the page
        // closed while it was open.
        var picked = await LocalTransferFile.PickResumeAsync(ct, () => RequireActive(ct));
        if (picked is not { } resume) return;
        var (local, destination) = resume;
        using var _ = destination;
        RequireActive(ct);
        // The local length is the prefix to verify. With 1,000 local bytes and a remote size of
        // 4,096, 1,000 bytes are checked and up to 3,096 appended; a local file longer than the
        // remote one stops here.
        var prefix = destination.Length;
        if (prefix > remote.Length)
        {
            status.Text = "The local file is longer than the reviewed remote file. Nothing was changed.";
            return;
        }
        // WaitAsync(ct) ends the wait when the run is canceled while the alert is open, throwing
        // OperationCanceledException.
        if (await DisplayAlertAsync("Review verified resume", $"Host: {host.Name} ({host.Address}:{host.Port})\nRemote: {remote.FullPath}\nLocal: {local}\n\nVerify {prefix:N0} existing bytes, then append up to {remote.Length - prefix:N0} bytes. The local file is held exclusively and is never truncated. Every existing byte must match before anything is appended.\n\nFiles remain unencrypted locally. The chosen parent folder must remain trusted. Remote metadata checks and opens are not atomic: remote files must not be edited during transfer. Cancellation or failure after verification can leave a longer partial file; inspect and review again. A matching prefix does not authenticate the file's author or prove that it is safe.", "Verify and resume", "Cancel").WaitAsync(ct))
        {
            RequireActive(ct);
            status.Text = "Verifying every existing local byte before appending…";
            try
            {
                await connected.ResumeDownloadAsync(remote, destination, prefix, Progress("Resuming", ct), ct);
            }
            catch (Exception)
            {
                await DisconnectAsync();
                if (!closing) status.Text = "Resume stopped. No bytes are appended until prefix verification succeeds; afterwards the file may be partial. Inspect the local file, reconnect and review again.";
                return;
            }
            RequireActive(ct);
            status.Text = "Verified resume completed. The local file is stored unencrypted.";
        }
    }

    private async Task DownloadFilesAsync(CancellationToken ct)
    {
        RequireActive(ct);
        if (DeviceInfo.Platform != DevicePlatform.WinUI)
        {
            status.Text = "Download folders are currently available on Windows only.";
            return;
        }
        var connected = Connected;
        var id = runId;
        // Checks are matched against the current listing, so the queue holds only files that still
        // appear in it.
        var files = entries.Where(file => downloadSelection.Contains(file.FullPath)).ToArray();
        if (files.Length is < 1 or > PageSize)
        {
            status.Text = "Check between 1 and 100 regular files before starting a download queue.";
            return;
        }
        // Names are compared without case, as on Windows: "a.txt" and "A.TXT" cannot be queued
        // together.
        if (files.Any(file => !file.IsRegularFile || file.IsDirectory || file.IsSymbolicLink || !LocalDownloadName.IsValid(file.Name)) ||
            files.Select(file => file.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Length)
        {
            status.Text = "Choose regular files with distinct Windows-safe filenames. Reserved names, path separators, trailing dots/spaces and case-insensitive duplicates cannot be downloaded together; names are never rewritten.";
            return;
        }
        var folder = await LocalDownloadFolder.PickAsync(ct);
        RequireActive(ct);
        if (folder is null) return;
        var plan = new List<(RemoteFile File, FileTransferItem Item, bool Skip)>();
        // Each name is checked in the chosen local folder; existing names are skipped and never
        // replaced.
        foreach (var file in files)
        {
            var exists = await folder.ExistsAsync(file.Name, ct);
            RequireActive(ct);
            plan.Add((file, new FileTransferItem(Guid.NewGuid(), file.Name, file.Name), exists));
        }
        var preview = "Host: " + host.Name + " (" + host.Address + ":" + host.Port + ")" +
            (jump is null ? "\nRoute: Direct SSH" : $"\nRoute: via {jump.Host.Name} ({jump.Host.Address}:{jump.Host.Port})") +
            "\nLocal folder: " + folder.DisplayPath + "\n\n" +
            string.Join("\n\n", plan.Select(entry =>
                $"{(entry.Skip ? "SKIP — local name already exists" : "DOWNLOAD — create new file")}\n{entry.File.FullPath} · {entry.File.Length:N0} bytes (listing snapshot)\n→ {entry.Item.DestinationPath}")) +
            "\n\nExisting local names are never replaced. Late collisions stop the queue. Each source is checked against its reviewed metadata, but remote paths can change between check and open. The chosen local folder must remain trusted. Downloads run one at a time and stop on first failure/cancel; attempted local files can be partial. No recursion, automatic retry or resume. Files are stored unencrypted locally and can contain secrets.";
        var childDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        childDismissal = childDone.Task;
        bool approved;
        try
        {
            approved = await new SftpUploadReviewPage(preview,
                plan.Any(entry => !entry.Skip), ct, true).ShowAsync(Navigation);
        }
        finally
        {
            childDone.TrySetResult();
            if (ReferenceEquals(childDismissal, childDone.Task)) childDismissal = null;
        }
        RequireActive(ct);
        if (!approved) return;
        transferResults.Clear();
        transferResults.Add(new Label { Text = "Download queue · " + folder.DisplayPath, TextColor = Colors.White, FontAttributes = FontAttributes.Bold });
        var labels = new Dictionary<Guid, Label>();
        foreach (var entry in plan)
        {
            var label = new Label { TextColor = Colors.LightSlateGray,
                Text = entry.Skip ? entry.Item.DestinationPath + "\nSkipped — local name already exists; never attempted." : TransferText(entry.Item, FileTransferState.Pending, 0) };
            labels.Add(entry.Item.Id, label); transferResults.Add(label);
        }
        var sources = plan.Where(entry => !entry.Skip).ToDictionary(entry => entry.Item.Id, entry => entry.File);
        var items = plan.Where(entry => !entry.Skip).Select(entry => entry.Item).ToArray();
        if (items.Length == 0) return;
        var queueFinished = false;
        // Each download creates its local file only through CreateNewAsync when its turn comes;
        // the destination is the bare filename in the chosen folder.
        var result = await FileTransferQueue.RunLocalAsync(items, async (item, progress, token) =>
        {
            RequireActive(token);
            await connected.DownloadReviewedAsync(sources[item.Id], folderToken => folder.CreateNewAsync(item.DestinationPath, folderToken), progress, token);
        }, ct, transfer => Dispatcher.Dispatch(() =>
        {
            if (queueFinished || !busy || !Active(ct) || id != runId) return;
            labels[transfer.ItemId].Text = TransferText(items.First(item => item.Id == transfer.ItemId), transfer.State, transfer.BytesTransferred);
        }));
        queueFinished = true;
        // Final labels are skipped after close or when a newer run exists, since the page is going
        // away or has moved on.
        if (closing || lifetime.IsCancellationRequested || id != runId) return;
        foreach (var item in result) labels[item.Item.Id].Text = TransferText(item.Item, item.State, item.BytesTransferred);
        if (result.All(item => item.State == FileTransferState.Completed))
            status.Text = $"Download queue complete: {result.Length} downloaded, {plan.Count - result.Length} skipped.";
        else
        {
            await DisconnectAsync();
            if (!closing) status.Text = "Download queue stopped. Results remain below. Local files may be partial; inspect the chosen folder before retrying. Not-started files were never attempted.";
        }
    }

    private async Task DownloadDirectoryAsync(CancellationToken ct)
    {
        RequireActive(ct);
        if (DeviceInfo.Platform != DevicePlatform.WinUI)
        {
            status.Text = "Folder archive downloads currently require Windows.";
            return;
        }
        var connected = Connected;
        var root = selected;
        if (root is null || !root.IsDirectory || root.IsSymbolicLink)
        {
            status.Text = "Select a real folder to review its recursive ZIP archive.";
            return;
        }
        status.Text = "Scanning folder: up to 256 entries, 16 levels and 256 MiB…";
        DirectoryDownloadPlan plan;
        // An IOException from the scan is shown as the status and keeps the session; other
        // exceptions reach RunAsync.
        try { plan = await connected.ReviewDirectoryDownloadAsync(root, ct); }
        catch (IOException exception)
        {
            RequireActive(ct);
            status.Text = exception.Message;
            return;
        }
        RequireActive(ct);
        var folder = await LocalDownloadFolder.PickAsync(ct);
        RequireActive(ct);
        if (folder is null) return;
        var name = await DisplayPromptAsync("Archive filename", "Create a new ZIP in the chosen folder. Existing names are never replaced.",
            "OK", "Cancel", initialValue: root.Name + ".zip");
        RequireActive(ct);
        if (name is null) return;
        // The archive name must be Windows-safe and end in .zip, compared without case.
        if (!LocalDownloadName.IsValid(name) || !name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            status.Text = "Enter a Windows-safe filename ending in .zip.";
            return;
        }
        if (await folder.ExistsAsync(name, ct))
        {
            RequireActive(ct);
            status.Text = "That local name already exists. Choose a new archive name.";
            return;
        }
        RequireActive(ct);
        var preview = $"Host: {host.Name} ({host.Address}:{host.Port})\nSource: {root.FullPath}\nDestination: {folder.DisplayPath}\\{name}\n" +
            $"{plan.Entries.Count} entries · {plan.TotalBytes:N0} source bytes\n\n" +
            string.Join("\n", plan.Entries.Select(entry => plan.ArchivePath(entry) + " · " + (entry.IsDirectory ? "directory" : entry.Length.ToString("N0") + " bytes"))) +
            "\n\nCreates one unencrypted ZIP containing this folder, its regular files and empty directories. No extraction, symlinks, special files, overwrites, resume or automatic retries. Names are never rewritten. The full tree is checked again before creating the archive and each source before reading, but remote checks and opens are not atomic. Files can change during transfer without detectable metadata changes. Stop/cancel/failure can leave an INCOMPLETE ZIP, which is retained for manual inspection/removal; do not treat it as a backup. The local destination must remain trusted.";
        var childDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        childDismissal = childDone.Task;
        bool approved;
        try
        {
            approved = await new SftpUploadReviewPage(preview, true,
                ct, true).ShowAsync(Navigation);
        }
        finally
        {
            childDone.TrySetResult();
            if (ReferenceEquals(childDismissal, childDone.Task)) childDismissal = null;
        }
        RequireActive(ct);
        if (!approved) return;
        transferResults.Clear();
        var result = new Label { Text = $"Archive: {folder.DisplayPath}\\{name}\nPending", TextColor = Colors.LightSlateGray };
        transferResults.Add(result);
        var created = false;
        try
        {
            // The factory sets created when the local file has been made, so the failure message
            // can tell an incomplete ZIP from one that was never created.
            await connected.DownloadDirectoryArchiveAsync(plan, async token =>
            {
                var destination = await folder.CreateNewAsync(name, token);
                created = true;
                return destination;
            }, Progress("Archiving", ct), ct);
            RequireActive(ct);
            result.Text = $"{name}\nCompleted · {plan.Entries.Count} entries · {plan.TotalBytes:N0} source bytes";
            status.Text = "Folder ZIP download completed. Stored unencrypted locally.";
        }
        catch (Exception)
        {
            await DisconnectAsync();
            if (!closing)
            {
                result.Text = created ? name + "\nINCOMPLETE ZIP retained. Inspect/delete it manually before retrying; use a new name." : name + "\nStopped before creating the archive.";
                status.Text = "Folder archive download stopped. Reconnect and review again.";
            }
        }
    }

    private async Task RenameAsync(CancellationToken ct)
    {
        var connected = Connected;
        var item = selected;
        // The new name is joined to the current folder, so renaming keeps the entry in the same
        // directory.
        var destination = directory;
        if (item is null || item.IsSymbolicLink)
        {
            status.Text = "Select a file or folder first. Symbolic links cannot be renamed here.";
            return;
        }
        var name = await DisplayPromptAsync("Rename remote entry", "Enter a new name; existing targets are never overwritten.",
            "OK", "Cancel", initialValue: item.Name);
        RequireActive(ct);
        if (name is null) return;
        if (!ValidName(name))
        {
            status.Text = "Use a filename without path separators, control characters, or . / .. names.";
            return;
        }
        var remote = Join(destination, name);
        // Typing the current name changes nothing and returns without a dialog.
        if (remote == item.FullPath) return;
        if (!await DisplayAlertAsync("Rename remote entry?", item.FullPath + "\n→ " + remote, "Rename", "Cancel")) return;
        RequireActive(ct);
        await connected.RenameAsync(item.FullPath, remote, ct);
        RequireActive(ct);
        await ListAsync(destination, ct);
        status.Text = "Rename completed.";
    }

    private async Task ChangePermissionsAsync(CancellationToken ct)
    {
        RequireActive(ct);
        var connected = Connected;
        var item = selected;
        var destination = directory;
        if (item is not { IsRegularFile: true, IsDirectory: false, IsSymbolicLink: false,
                UnixPermissions: >= 0 and <= 0xfff })
        {
            status.Text = "Select a regular file with reported Unix permissions. Folders and symbolic links cannot be changed here.";
            return;
        }
        // The prompt offers only the rwx bits: prior & 0x1ff keeps octal 777. A mode of 4755 shows
        // "755", and 44 is padded to "044".
        var prior = item.UnixPermissions.Value;
        var octal = await DisplayPromptAsync("File permissions",
            "Enter three octal digits (000–777) for owner, group and other rwx permissions. The request keeps existing setuid, setgid and sticky bits.",
            "OK", "Cancel", initialValue: Convert.ToString(prior & 0x1ff, 8).PadLeft(3, '0'), maxLength: 3);
        RequireActive(ct);
        if (octal is null) return;
        int requested;
        // Review turns the typed digits into the final mode, keeping the file's special bits;
        // malformed input throws ArgumentException.
        try { requested = RemoteFilePermissions.Review(item, octal); }
        catch (ArgumentException)
        {
            status.Text = "Enter exactly three octal digits (000–777).";
            return;
        }
        if (requested == prior)
        {
            status.Text = "Permissions unchanged.";
            return;
        }
        // Review the exact final mode, not merely the typed octal digits, so special bits are visible.
        var confirmed = await DisplayAlertAsync("Change remote file permissions?",
                $"Host: {host.Name} ({host.Address}:{host.Port})" +
                $"\nRoute: {(jump is null ? "Direct SSH" : $"via {jump.Host.Name} ({jump.Host.Address}:{jump.Host.Port})")}" +
                $"\nFile: {item.FullPath}\n\nCurrent: {RemoteFileListing.FormatPermissions(prior)}\n" +
                $"Requested: {RemoteFileListing.FormatPermissions(requested)}\n\n" +
                "Only this regular file is requested to change. The request keeps existing special bits; review these before granting execute access. Owner and group are not changed. The server may clear special bits. Permissions can grant access or lock you out; ACLs and server policy still apply. The server resolves this path when applying the change. Another actor can replace a path after our freshness check.",
                "Change permissions", "Cancel");
        RequireActive(ct);
        if (!confirmed) return;
        // The typed digits are sent; a fresh listing then confirms whether the server reports the
        // reviewed mode.
        await connected.ChangePermissionsAsync(item, octal, ct);
        RequireActive(ct);
        await ListAsync(destination, ct);
        var listed = entries.FirstOrDefault(entry => entry.FullPath == item.FullPath);
        status.Text = listed?.UnixPermissions == requested
            ? "Permissions updated and confirmed by a fresh listing. Select the file to inspect its details."
            : "Permission request completed, but the refreshed entry does not report the requested mode. Inspect the file before retrying.";
    }

    private async Task CreateDirectoryAsync(CancellationToken ct)
    {
        RequireActive(ct);
        var connected = Connected;
        // The parent is captured before the prompt, so the folder is created where the user began.
        var parent = directory;
        var name = await DisplayPromptAsync("New remote folder", "Enter a single folder name. Existing entries are never replaced.",
            "OK", "Cancel");
        RequireActive(ct);
        if (name is null) return;
        if (!ValidName(name))
        {
            status.Text = "Use a folder name without path separators, control characters, or . / .. names.";
            return;
        }
        var remote = Join(parent, name);
        var confirmed = await DisplayAlertAsync("Create remote folder?",
            $"Host: {host.Name} ({host.Address}:{host.Port})\n{remote}", "Create folder", "Cancel");
        RequireActive(ct);
        if (!confirmed) return;
        await connected.CreateDirectoryAsync(remote, ct);
        RequireActive(ct);
        await ListAsync(parent, ct);
        status.Text = "Folder created.";
    }

    private async Task DeleteAsync(CancellationToken ct)
    {
        RequireActive(ct);
        var connected = Connected;
        var item = selected;
        // Folders are deleted only when empty; the confirmation text states this, and deletion is
        // never recursive.
        var parent = directory;
        if (item is null || item.IsSymbolicLink)
        {
            status.Text = "Select a file or empty folder. Symbolic links cannot be deleted here.";
            return;
        }
        var title = item.IsDirectory ? "Delete empty remote folder?" : "Permanently delete remote file?";
        var body = $"Host: {host.Name} ({host.Address}:{host.Port})\n{item.FullPath}\n\nThis cannot be undone. " +
            (item.IsDirectory
                ? "Only an empty folder can be removed; contents are never deleted recursively."
                : "The remote file will be removed permanently.") +
            " The server resolves this path when the operation runs.";
        var confirmed = await DisplayAlertAsync(title, body, "Delete permanently", "Cancel");
        RequireActive(ct);
        if (!confirmed) return;
        await connected.DeleteAsync(item, ct);
        RequireActive(ct);
        await ListAsync(parent, ct);
        status.Text = "Remote entry deleted.";
    }

    /// <summary>
    /// Accepts one path component of at most 255 characters. "a/b", "a\\b", ".", "..", whitespace
    /// and names with control characters are refused.
    /// </summary>
    private static bool ValidName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name != "." && name != ".." &&
        name.Length <= 255 && !name.Any(c => c is '/' or '\\' || char.IsControl(c));

    /// <summary>
    /// Trailing slashes on the parent are removed so the join never doubles them: "/" with "x"
    /// gives "/x", and "/home/" with "x" gives "/home/x".
    /// </summary>
    private static string Join(string parent, string name) => parent.TrimEnd('/') + "/" + name;

    private void Clear()
    {
        // Drops the credential, jump route and settings check and clears history, results and
        // listing, so the closing page keeps none of this data.
        connectionCurrent = null;
        directoryNavigation.Clear();
        RefreshNavigation();
        credential = null; jump = null;
        transferResults.Clear();
        ClearListing();
        directory = "";
        path.Text = ""; filter.Text = ""; status.Text = ""; Title = "Files";
    }

    private async Task CloseAsync()
    {
        // Marks closing and bumps runId first so every pending callback and late result sees the
        // page as inactive before anything is awaited.
        closing = true; ++runId;
        authentication?.Cancel();
        pageLifetime.Cancel(); operation?.Cancel();
        Clear();
        var reconnect = pendingConnection;
        if (reconnect is not null)
        {
            // A connect still in flight is awaited and its session disposed; errors, including a
            // failed connect, are ignored.
            try { await (await reconnect).DisposeAsync(); }
            catch (Exception) { }
        }
        await DisconnectAsync();
        var dismissal = authenticationDismissal;
        // Waits for the prompts and any child page to close before popping, so no modal remains
        // above a removed page.
        if (dismissal is not null) await dismissal;
        if (authentication is not null) await authentication.Dismissal;
        var pendingChild = childDismissal;
        if (pendingChild is not null) await pendingChild;
        // While PushModalAsync has not returned, popping is deferred; ShowAsync calls CloseAsync
        // again after the push and the pop happens then.
        if (!pushing) await FinishCloseAsync();
    }

    private async Task FinishCloseAsync()
    {
        // A second call while a pop is in progress returns at once.
        if (finishing) return;
        finishing = true;
        try
        {
            // Pops only when this page is on top of the modal stack; pop errors are ignored, and
            // completion is always set so ShowAsync can return.
            if (navigation?.ModalStack.LastOrDefault() == this) await navigation.PopModalAsync();
        }
        catch (Exception) { }
        finally
        {
            finishing = false;
            completion.TrySetResult();
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true stops the default back navigation; CloseAsync performs the pop after
        // cleanup.
        _ = CloseAsync();
        return true;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // MAUI can reappear for modal/picker transitions. Keep exactly one handler
        // for the current platform window.
        Unsubscribe();
        // Subscribes to the window this page now appears in, after Unsubscribe removed any earlier
        // subscription.
        observedWindow = Window;
        if (observedWindow is not null)
        {
            observedWindow.Stopped += WindowStopped;
            observedWindow.Destroying += WindowStopped;
        }
        // A page that reappears after closing or after lifetime cancellation finishes closing on
        // the dispatcher.
        if (closing || lifetime.IsCancellationRequested)
            Dispatcher.Dispatch(async () => await CloseAsync());
    }

    /// <summary>
    /// Window stop or destruction closes the page; CloseAsync catches its own disposal errors.
    /// </summary>
    private async void WindowStopped(object? sender, EventArgs args) => await CloseAsync();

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
        // Disappearing while still in the modal stack, for example under a picker or child page,
        // is ignored; otherwise the page unsubscribes and closes.
        if (navigation?.ModalStack.Contains(this) != true)
        {
            Unsubscribe();
            _ = CloseAsync();
        }
    }

    public async Task ShowAsync(INavigation owner)
    {
        // A page can be shown once; a second call throws.
        if (shown) throw new InvalidOperationException("This file browser was already shown.");
        shown = true;
        // If the lifetime was already canceled, the page is cleared and its token source disposed
        // without ever being pushed.
        if (pageLifetime.IsCancellationRequested)
        {
            Clear();
            pageLifetime.Dispose();
            return; // no page became visible
        }
        navigation = owner;
        pushing = true;
        // Caller cancellation closes the page on the dispatcher; disposing the registration at
        // method end stops it from firing later.
        using var cancellation = lifetime.Register(() => Dispatcher.Dispatch(async () => await CloseAsync()));
        try
        {
            await owner.PushModalAsync(this);
            pushing = false;
            // A close requested during the push is finished here; otherwise the first connect
            // runs, and the method then waits until FinishCloseAsync completes.
            if (closing || lifetime.IsCancellationRequested)
                await CloseAsync();
            else await RunAsync(ConnectAsync);
            await completion.Task;
        }
        finally
        {
            // Repeats the teardown whatever way the wait ended, so tokens are canceled, the
            // session disposed and prompts dismissed before the page's token source is disposed.
            closing = true;
            authentication?.Cancel();
            pageLifetime.Cancel(); operation?.Cancel();
            Clear(); Unsubscribe();
            await DisconnectAsync();
            var dismissal = authenticationDismissal;
            if (dismissal is not null) await dismissal;
            if (authentication is not null) await authentication.Dismissal;
            // Releases the link to the caller's lifetime, as the not-shown path above does.
            pageLifetime.Dispose();
        }
    }
}
