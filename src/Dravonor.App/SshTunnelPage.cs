/*
 * Builds a modal page that starts, lists and stops SSH tunnels of three kinds to one host: local
 * forwarding, a SOCKS5 proxy and remote forwarding. It can also search, load, save and delete
 * saved tunnel profiles for that host. A start runs form validation, then a confirmation dialog,
 * then an SshLocalTunnel start method. A successful tunnel is stored with its own cancellation
 * source under a fresh Guid, and a background observer removes it when it ends. A generation
 * counter, a one-slot stop semaphore and the starting/profileBusy/stoppingRequests flags decide
 * which operations may run and what Render enables. ShowAsync may be called once; it waits until
 * CloseAsync and FinishCloseAsync have stopped every tunnel and released the page.
 */
using System.Globalization;
using Dravonor.Core;
using Dravonor.Ssh;

namespace Dravonor.App;

public sealed partial class SshTunnelPage : ContentPage
{
    /// <summary>
    /// Cap on concurrent tunnels: StartAsync returns early and Render disables the start button
    /// once the dictionary holds eight entries.
    /// </summary>
    private const int MaximumTunnels = 8;

    private readonly Host host;
    /// <summary>
    /// Non-null only when the constructor received authenticationPrompts = true; its presence is
    /// what allows a start without a saved credential.
    /// </summary>
    private readonly SshChallengeBroker? sshChallenges;
    /// <summary>
    /// Null only for a prompt-only target (checked in the constructor and again before each start);
    /// Clear drops the reference when the page closes.
    /// </summary>
    private Credential? credential;
    /// <summary>
    /// Optional check that the host's connection settings are unchanged; a false result aborts a
    /// start before connecting and discards a tunnel that finished connecting. Null counts as
    /// current.
    /// </summary>
    private Func<bool>? connectionCurrent;
    private SshJumpRoute? jump;
    /// <summary>
    /// Caller's token; cancelling it closes the page through the registration made in ShowAsync.
    /// </summary>
    private readonly CancellationToken lifetime;
    /// <summary>
    /// Linked to the caller's lifetime so either side cancels page work, while cancelling this on
    /// close leaves the caller's token untouched. Disposed at the end of ShowAsync.
    /// </summary>
    private readonly CancellationTokenSource pageLifetime;
    /// <summary>
    /// Completed by FinishCloseAsync and awaited by ShowAsync. Running continuations asynchronously
    /// keeps ShowAsync's cleanup from running inline inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set once the first CloseAsync has cleared the page and stopped every tunnel, so later or
    /// concurrent CloseAsync calls wait for that work instead of repeating it.
    /// </summary>
    private readonly TaskCompletionSource closeCleanup =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Admits one StopAsync or StopAllAsync at a time, so a single stop and a stop-all never remove
    /// and dispose entries concurrently.
    /// </summary>
    private readonly SemaphoreSlim stopGate = new(1, 1);
    /// <summary>
    /// Number of stop calls waiting for or holding the gate. It is raised before waiting so Render
    /// disables start and profile edits during the whole stop.
    /// </summary>
    private int stoppingRequests;
    private readonly Picker mode = new()
    {
        Title = "Tunnel type",
        TextColor = Colors.White,
    };
    private readonly Label proxyHelp = new()
    {
        Text = "Configure your application to use SOCKS5 at the displayed local endpoint. Enable proxy DNS / remote DNS so hostnames are resolved through SSH. The proxy has no authentication: other applications on this device can use it. Only TCP connections are supported.",
        TextColor = Colors.LightSlateGray,
    };
    private readonly Label remoteHelp = new()
    {
        Text = "Remote forwarding requests a listener on the SSH server at 127.0.0.1, forwarding to a service reached from this device. The server's GatewayPorts policy may expose the listener on other interfaces; this client cannot verify its exposure. Other users on the SSH server can connect. Check server policy and the destination service's authentication before starting. Destination names are resolved on this device when the tunnel starts. A refused destination can stop the entire remote tunnel; restart explicitly after checking it.",
        TextColor = Colors.LightSlateGray,
    };
    private readonly Label destinationLabel = new() { TextColor = Colors.White };
    private readonly Label destinationPortLabel = new()
    {
        TextColor = Colors.White,
    };
    private readonly Label listenerPortLabel = new() { TextColor = Colors.White };
    private readonly Entry destination = new()
    {
        Text = "127.0.0.1",
        Placeholder = "Destination host as seen by the SSH server",
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false,
        TextColor = Colors.White,
    };
    private readonly Entry remotePort = new()
    {
        Placeholder = "Destination port",
        Keyboard = Keyboard.Numeric,
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false,
        TextColor = Colors.White,
    };
    private readonly Entry localPort = new()
    {
        Text = "0",
        Placeholder = "Local port (0 selects a free port)",
        Keyboard = Keyboard.Numeric,
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false,
        TextColor = Colors.White,
    };
    private readonly Label status = new()
    {
        TextColor = Colors.LightSlateGray,
    };
    private readonly Label count = new()
    {
        TextColor = Colors.White,
    };
    private readonly VerticalStackLayout rows = new()
    {
        Spacing = 12,
    };
    private readonly Button start = new() { Text = "Review and start tunnel" };
    /// <summary>
    /// Active tunnels keyed by a Guid made at start; row buttons capture the key, so a row left
    /// over from an earlier render does nothing once the entry is gone.
    /// </summary>
    private readonly Dictionary<Guid, ActiveTunnel> tunnels = [];
    /// <summary>
    /// Page-local copy holding only this host's profiles; save and delete update it in place after
    /// the callback succeeds.
    /// </summary>
    private readonly List<TunnelProfile> profiles;
    private readonly Func<
        TunnelProfile,
        CancellationToken,
        Task
    >? saveProfile;
    private readonly Func<Guid, CancellationToken, Task>? deleteProfile;
    private readonly Picker profilePicker = new()
    {
        Title = "Saved team tunnel profiles",
        TextColor = Colors.White,
    };
    private readonly Button loadProfile = new() { Text = "Load profile" };
    private readonly Button newProfile = new() { Text = "New profile" };
    private readonly Button saveProfileButton =
        new() { Text = "Save new profile" };
    private readonly Button deleteProfileButton =
        new() { Text = "Delete profile" };
    private readonly Entry profileSearch = new()
    {
        Placeholder = "Search saved profiles",
        TextColor = Colors.White,
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false,
    };
    private readonly Entry profileName = new()
    {
        Placeholder = "Team profile name",
        TextColor = Colors.White,
        MaxLength = 100,
    };
    private readonly Label loadedProfile = new()
    {
        TextColor = Colors.LightSlateGray,
        FontSize = 12,
    };
    private readonly Label routePreview = new()
    {
        TextColor = Colors.White,
        FontSize = 13,
    };
    private readonly Button saveAsNew = new() { Text = "Save as new…" };
    private readonly Button stopAll = new() { Text = "Stop all / cancel start" };
    /// <summary>
    /// Parallels the picker's items index for index, so SelectedIndex can be read back as a
    /// profile.
    /// </summary>
    private readonly List<TunnelProfile> visibleProfiles = [];
    private readonly Grid panes = new()
    {
        ColumnSpacing = 16,
        RowSpacing = 12,
    };
    private readonly ScrollView editorScroll = new();
    private readonly ScrollView activeScroll = new();
    /// <summary>
    /// Null until the first size change, so the first SizeChanged always builds the row and column
    /// definitions.
    /// </summary>
    private bool? wideLayout;
    /// <summary>
    /// Id of the loaded profile; a plain save overwrites it, and null makes the save create a new
    /// profile.
    /// </summary>
    private Guid? editingProfileId;
    private bool profileBusy;
    /// <summary>
    /// Cancellation source of the start in flight, kept so StopAllAsync can cancel it while the
    /// dialog or connection is pending.
    /// </summary>
    private CancellationTokenSource? pending;
    /// <summary>
    /// Connecting task of the start in flight, kept so StopAllAsync can await it and dispose a
    /// tunnel that still comes up after cancellation.
    /// </summary>
    private Task<SshLocalTunnel>? pendingStart;
    private INavigation? navigation;
    private Window? observedWindow;
    private bool starting;
    private bool closing;
    /// <summary>
    /// True while PushModalAsync is running; CloseAsync then skips popping, and ShowAsync calls
    /// CloseAsync again once the push completes.
    /// </summary>
    private bool pushing;
    private bool finishing;
    private bool shown;
    /// <summary>
    /// Bumped by each StopAllAsync. A start or observer captures it, and a mismatch afterwards
    /// means the work was superseded and must not add tunnels or overwrite the status.
    /// </summary>
    private long generation;

    /// <summary>
    /// Picker indices follow the order items are added in the constructor (0 local, 1 SOCKS, 2
    /// remote). LoadProfile and SaveProfileAsync cast TunnelMode to and from these indices, so the
    /// enum's numeric values must keep that order.
    /// </summary>
    private bool IsDynamic => mode.SelectedIndex == 1;
    private bool IsRemote => mode.SelectedIndex == 2;

    public SshTunnelPage(
        Host host,
        Credential? credential,
        CancellationToken lifetime,
        IReadOnlyList<TunnelProfile>? profiles = null,
        Func<TunnelProfile, CancellationToken, Task>? saveProfile = null,
        Func<Guid, CancellationToken, Task>? deleteProfile = null,
        SshJumpRoute? jump = null,
        bool authenticationPrompts = false,
        Func<bool>? connectionCurrent = null)
    {
        // A null credential is accepted only when prompts are enabled and the host has no saved
        // credential id. For example, a null credential with prompts on but a CredentialId set
        // throws.
        if (credential is null
            && !(authenticationPrompts && host.CredentialId is null))
        {
            throw new ArgumentException(
                "A saved credential or explicit prompt-only target is required.");
        }
        sshChallenges = authenticationPrompts ? new(this) : null;
        this.connectionCurrent = connectionCurrent;
        this.host = host;
        this.credential = credential;
        this.lifetime = lifetime;
        this.jump = jump;
        // A null list is treated as empty; profiles for other hosts are dropped and the rest
        // sorted by name, ignoring case.
        this.profiles = (profiles ?? [])
            .Where(profile => profile.HostId == host.Id)
            .OrderBy(profile => profile.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        this.saveProfile = saveProfile;
        this.deleteProfile = deleteProfile;
        pageLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        Title = $"Tunnels · {host.Name}";
        BackgroundColor = Color.FromArgb("0B1423");

        var manager = new VerticalStackLayout
        {
            Spacing = 8,
        };
        manager.Add(new Label
        {
            Text = "Set up a tunnel",
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White,
        });
        manager.Add(new Label
        {
            Text = "Closing, locking or backgrounding stops every tunnel. Saved profiles fill this form; they never start automatically.",
            TextColor = Colors.LightSlateGray,
            FontSize = 12,
        });
        if (authenticationPrompts)
        {
            manager.Add(new Label
            {
                Text = "Authentication prompts enabled for manual starts in this window. Answers are never saved.",
                TextColor = Colors.LightSlateGray,
                FontSize = 12,
            });
        }
        // The profile section is built only when a list or one of the callbacks is supplied;
        // otherwise its controls are never added to the layout.
        if (profiles is not null || saveProfile is not null || deleteProfile is not null)
        {
            manager.Add(profileSearch);
            manager.Add(profilePicker);
            manager.Add(loadedProfile);
            // Search edits are ignored while editing is blocked. Otherwise the picker is rebuilt,
            // and the current selection is kept by id if it still matches.
            profileSearch.TextChanged += (_, _) =>
            {
                if (CanEditProfile)
                {
                    RefreshProfiles(SelectedProfile?.Id);
                }
            };
            manager.Add(new Label
            {
                Text = "Profile name",
                TextColor = Colors.White,
            });
            manager.Add(profileName);
            var profileActions = new FlexLayout
            {
                Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
            };
            loadProfile.Clicked += (_, _) => LoadProfile();
            newProfile.Clicked += (_, _) => NewProfile();
            // Async lambdas on Clicked run as async void handlers; the awaited methods catch their
            // own failures and report them through the status label.
            saveProfileButton.Clicked += async (_, _) =>
                await SaveProfileAsync();
            saveAsNew.Clicked += async (_, _) =>
                await SaveProfileAsync(true);
            deleteProfileButton.Clicked += async (_, _) =>
                await DeleteProfileAsync();
            profilePicker.SelectedIndexChanged += (_, _) =>
                RenderProfileControls();
            profileActions.Add(loadProfile);
            profileActions.Add(newProfile);
            profileActions.Add(saveProfileButton);
            profileActions.Add(saveAsNew);
            profileActions.Add(deleteProfileButton);
            manager.Add(profileActions);
            RefreshProfiles();
        }
        // Item order fixes the indices read by IsDynamic and IsRemote and cast to TunnelMode.
        mode.Items.Add("Local forwarding");
        mode.Items.Add("SOCKS proxy");
        mode.Items.Add("Remote forwarding");
        mode.SelectedIndex = 0;
        mode.SelectedIndexChanged += (_, _) => Render();
        manager.Add(mode);
        manager.Add(proxyHelp);
        manager.Add(remoteHelp);
        manager.Add(destinationLabel);
        manager.Add(destination);
        manager.Add(destinationPortLabel);
        manager.Add(remotePort);
        manager.Add(listenerPortLabel);
        manager.Add(localPort);
        manager.Add(routePreview);
        // Each keystroke in any route field refreshes the preview, which shows the raw text before
        // validation.
        foreach (var entry in new[] { destination, remotePort, localPort })
        {
            entry.TextChanged += (_, _) => RenderRoutePreview();
        }
        var actions = new FlexLayout
        {
            Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
        };
        start.Clicked += async (_, _) => await StartAsync();
        actions.Add(start);
        // Stop-all and back live in the bottom control bar, so they stay reachable when the editor
        // column is scrolled.
        stopAll.Clicked += async (_, _) => await StopAllAsync();
        var back = new Button { Text = "Back to workspace" };
        back.Clicked += async (_, _) => await CloseAsync();
        manager.Add(actions);
        foreach (var button in new[]
        {
            loadProfile,
            newProfile,
            saveProfileButton,
            saveAsNew,
            deleteProfileButton,
            start,
            stopAll,
            back,
        })
        {
            StyleButton(button);
        }
        editorScroll.Content = manager;
        activeScroll.Content = rows;
        var activePane = new Grid
        {
            RowSpacing = 8,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };
        activePane.Add(count);
        activePane.Add(activeScroll, 0, 1);
        panes.Add(editorScroll);
        panes.Add(activePane, 1, 0);
        // Let operators scroll the editor and the independent active-tunnel list on
        // narrow/mobile windows instead of clipping either column.
        panes.SizeChanged += (_, _) =>
        {
            // From 900 units wide the panes sit side by side; below that they stack. At width 1200
            // the active pane goes to column 1, row 0; at 600 it goes to column 0, row 1.
            var wide = panes.Width >= 900;
            // SizeChanged fires on every resize, so definitions are rebuilt only when the layout
            // crosses the threshold.
            if (wideLayout == wide)
            {
                return;
            }
            wideLayout = wide;
            panes.ColumnDefinitions.Clear();
            panes.RowDefinitions.Clear();
            panes.ColumnDefinitions.Add(
                new ColumnDefinition(GridLength.Star));
            panes.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            if (wide)
            {
                panes.ColumnDefinitions.Add(
                    new ColumnDefinition(GridLength.Star));
            }
            else
            {
                panes.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            }
            Grid.SetColumn(activePane, wide ? 1 : 0);
            Grid.SetRow(activePane, wide ? 0 : 1);
        };
        // Bottom bar: stop-all on the left, a status area fixed at 56 units high that scrolls long
        // messages in the middle, and back on the right.
        var controls = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        controls.Add(stopAll);
        controls.Add(new ScrollView
        {
            Content = status,
            HeightRequest = 56,
        }, 1, 0);
        controls.Add(back, 2, 0);
        var layout = new Grid
        {
            Padding = 16,
            RowSpacing = 12,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
            },
        };
        // The header names the target endpoint and any jump host; a long name is truncated to one
        // line.
        layout.Add(new Label
        {
            Text = $"Tunnels · {host.Name} ({host.Address}:{host.Port})"
                + (jump is null ? "" : $" · via {jump.Host.Name}"),
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White,
            MaxLines = 1,
            LineBreakMode = LineBreakMode.TailTruncation,
        });
        layout.Add(panes, 0, 1);
        layout.Add(controls, 0, 2);
        Content = layout;
        // The initial Render sets label texts and visibility for the default local-forwarding
        // mode.
        Render();
    }

    private static void StyleButton(Button button)
    {
        button.FontSize = 13;
        button.MinimumHeightRequest = 34;
        button.Padding = new Thickness(10, 5);
        button.BackgroundColor = Color.FromArgb("1E293B");
        button.TextColor = Colors.White;
        button.CornerRadius = 5;
    }

    /// <summary>
    /// Called on every route-field edit and from Render. A local port of exactly "0" is shown as
    /// "automatic port"; any other text, including invalid text, is shown as typed.
    /// </summary>
    private void RenderRoutePreview()
    {
        var localText = localPort.Text?.Trim() ?? "";
        var localEndpoint = $"127.0.0.1:{(localText == "0" ? "automatic port" : localText)}";
        routePreview.Text = IsDynamic
            ? $"This device {localEndpoint} → SOCKS5 → destinations chosen by your application through {host.Name}"
            : IsRemote
                ? $"SSH server requests {localEndpoint} → {destination.Text}:{remotePort.Text} reached from this device"
                : $"This device {localEndpoint} → {destination.Text}:{remotePort.Text} reached from {host.Name}";
    }

    /// <summary>
    /// True only while the start attempt is still the current one: the page is not closing, neither
    /// lifetime is cancelled, the attempt's own token is live and no StopAllAsync has run since. A
    /// start that captured generation 3 fails this check after a stop-all raises it to 4.
    /// </summary>
    private bool Active(long attempt, CancellationToken ct) =>
        !closing && !pageLifetime.IsCancellationRequested
        && !lifetime.IsCancellationRequested
        && !ct.IsCancellationRequested && attempt == generation;

    private async Task StartAsync()
    {
        // The same conditions that disable the start button are re-checked here, since a click can
        // arrive before Render has run.
        if (starting || profileBusy || stoppingRequests != 0 || closing
            || lifetime.IsCancellationRequested || tunnels.Count >= MaximumTunnels)
        {
            return;
        }
        if (!TryReadRoute(out var target, out var remote, out var local))
        {
            return;
        }
        // Mode is captured before any await, so the kind that is started and the flags stored for
        // its row stay fixed during the dialog and connection.
        var requestedDynamic = IsDynamic;
        var requestedRemote = IsRemote;
        starting = true;
        var attempt = generation;
        // Per-start source linked to the page lifetime. On success it becomes the tunnel's Stop
        // source; otherwise the finally block cancels and disposes it.
        var stop = CancellationTokenSource.CreateLinkedTokenSource(
            pageLifetime.Token);
        pending = stop;
        // Marks that ownership of the stop source has passed to the tunnels dictionary, so the
        // finally block must leave it alive.
        var transferred = false;
        Task<SshLocalTunnel>? connecting = null;
        Render();
        try
        {
            var requestedEndpoint = "127.0.0.1:" + (local == 0
                ? "automatic port"
                : local.ToString(CultureInfo.InvariantCulture));
            var body = requestedDynamic
                ? $"SOCKS5 proxy at {requestedEndpoint}\nvia {host.Name} ({host.Address}:{host.Port})\n\nApplications choose destinations through this SSH server. No proxy authentication is required; other applications on this device can use the listener. Configure remote DNS in your application to resolve hostnames through SSH. TCP only."
                : requestedRemote
                    ? $"SSH server {host.Name} ({host.Address}:{host.Port})\nRequested server listener: {requestedEndpoint}\n→ {target}:{remote} reached from this device\n\nThe server's GatewayPorts policy may expose this listener on other interfaces. This client cannot verify its exposure. Other users on the SSH server can connect to the forwarded service. Check server policy and service authentication before starting."
                    : $"{requestedEndpoint}\n→ {target}:{remote}\nvia {host.Name} ({host.Address}:{host.Port})\n\nOnly local applications can connect to the listener. The destination is reached from the SSH server.";
            // Declining the confirmation returns through the finally block, which releases the
            // start state and the stop source.
            if (!await DisplayAlertAsync(
                requestedDynamic
                    ? "Start this SOCKS proxy?"
                    : requestedRemote
                        ? "Start this remote tunnel?"
                        : "Start this local tunnel?",
                body
                    + (jump is null ? "" :
                        $"\nSSH jump: {jump.Host.Name} ({jump.Host.Address}:{jump.Host.Port}), independently verified.")
                    + "\n\nClosing or backgrounding this window stops the tunnel.",
                "Start tunnel", "Cancel"))
            {
                return;
            }
            // Re-checked after the dialog, because a stop-all or close may have happened while it
            // was open.
            if (!Active(attempt, stop.Token))
            {
                return;
            }
            // A changed connection abandons the start by throwing before any network work is done.
            if (connectionCurrent?.Invoke() == false)
            {
                throw new OperationCanceledException(
                    "Host connection settings changed; reopen Tunnels.");
            }
            // Repeats the constructor's credential rule immediately before connecting.
            if (credential is null
                && (sshChallenges is null || host.CredentialId is not null))
            {
                throw new ArgumentException(
                    "This connection requires a saved SSH credential.");
            }
            status.Text = requestedRemote
                ? "Connecting and requesting the server listener…"
                : "Connecting and opening the local listener…";
            // Null when prompts are disabled. The predicate gives the broker a way to check that
            // this attempt is still current and the connection unchanged.
            var authenticationInteraction = sshChallenges?.CreateInteraction(
                stop.Token,
                () => Active(attempt, stop.Token)
                    && (connectionCurrent?.Invoke() ?? true));
            // Chooses the start call by the captured mode. SOCKS passes only the listener port;
            // local and remote forwarding also pass the validated destination and port.
            connecting = requestedDynamic
                ? SshLocalTunnel.StartDynamicAsync(
                    host, credential, local, stop.Token, jump,
                    authenticationInteraction)
                : requestedRemote
                    ? SshLocalTunnel.StartRemoteAsync(
                        host, credential, target, remote, local,
                        stop.Token, jump, authenticationInteraction)
                : SshLocalTunnel.StartAsync(
                    host, credential, target, remote, local,
                    stop.Token, jump, authenticationInteraction);
            // Published so StopAllAsync can await this task and dispose whatever tunnel it
            // produces.
            pendingStart = connecting;
            var tunnel = await connecting;
            // A tunnel that finishes connecting after being superseded or after its settings
            // changed is disposed instead of listed; the finally block then cancels its stop
            // source.
            if (!Active(attempt, stop.Token)
                || connectionCurrent?.Invoke() == false)
            {
                await tunnel.DisposeAsync();
                return;
            }
            // The tunnel and its stop source are stored together, so StopAsync and StopAllAsync
            // can cancel and dispose them as a pair.
            var id = Guid.NewGuid();
            tunnels.Add(
                id,
                new ActiveTunnel(
                    tunnel,
                    stop,
                    target,
                    remote,
                    requestedDynamic,
                    requestedRemote));
            transferred = true;
            status.Text = requestedDynamic
                    ? $"SOCKS5 listening on 127.0.0.1:{tunnel.BoundPort}. Configure your application with this endpoint and remote DNS."
                : requestedRemote
                    ? $"Server accepted remote listener port {tunnel.BoundPort} (requested 127.0.0.1). Interface exposure and local destination reachability are not verified."
                    : $"Listening on 127.0.0.1:{tunnel.BoundPort}. Destination reachability is checked when an application connects.";
            // Not awaited: the observer runs until the tunnel ends and removes the entry itself.
            _ = ObserveCompletionAsync(id, tunnel);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested || closing)
        {
            // Only a still-current attempt reports cancellation, so a superseded start does not
            // overwrite the message written by stop-all.
            if (!closing && attempt == generation)
            {
                status.Text = "Tunnel start canceled.";
            }
        }
        catch (Exception)
        {
            // Display a fixed result rather than interpolating the exception text.
            if (!closing && attempt == generation)
            {
                status.Text =
                    "Tunnel could not start. Check the requested listener port, SSH forwarding policy, credentials, connectivity and the pinned host key.";
            }
        }
        finally
        {
            // The broker's Dismissal task is awaited before the start state is released, so
            // starting stays true until it completes.
            if (sshChallenges is not null)
            {
                await sshChallenges.Dismissal;
            }
            // Cleared only if still pointing at this attempt's objects, so a newer start's
            // references are not wiped.
            if (ReferenceEquals(pending, stop))
            {
                pending = null;
            }
            if (ReferenceEquals(pendingStart, connecting))
            {
                pendingStart = null;
            }
            // Covers declined, failed and superseded starts alike: the unused stop source is
            // cancelled and disposed.
            if (!transferred)
            {
                stop.Cancel();
                stop.Dispose();
            }
            starting = false;
            // While closing, Clear has already emptied the page, and a render would refill labels
            // and rows.
            if (!closing)
            {
                Render();
            }
        }
    }

    private bool ProfileActive =>
        !closing && !pageLifetime.IsCancellationRequested;
    /// <summary>
    /// Profile edits are blocked during a save or delete, a start, or any pending stop, as well as
    /// after close.
    /// </summary>
    private bool CanEditProfile =>
        ProfileActive && !profileBusy && !starting && stoppingRequests == 0;
    /// <summary>
    /// Returns null for no selection (-1) or an index beyond the visible list.
    /// </summary>
    private TunnelProfile? SelectedProfile =>
        profilePicker.SelectedIndex >= 0
        && profilePicker.SelectedIndex < visibleProfiles.Count
            ? visibleProfiles[profilePicker.SelectedIndex]
            : null;

    /// <summary>
    /// Returns false after writing a status message. The out values may be partly filled on
    /// failure, and callers use them only when it returns true.
    /// </summary>
    private bool TryReadRoute(
        out string target,
        out int remote,
        out int local)
    {
        target = destination.Text?.Trim() ?? "";
        local = remote = 0;
        // SOCKS needs no destination, so only the listener port is parsed. NumberStyles.None
        // rejects signs, spaces and separators: "-1" and " 80" fail, and "65536" parses but fails
        // the range check.
        if (IsDynamic)
        {
            target = "";
            if (int.TryParse(
                    localPort.Text,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out local)
                && local is >= 0 and <= 65535)
            {
                return true;
            }
            status.Text =
                "Enter a local proxy port from 0 to 65,535; 0 selects an available port.";
            return false;
        }
        // The destination must be non-blank, at most 253 characters, a name or address that
        // Uri.CheckHostName recognises, unbracketed, and free of whitespace and control
        // characters. The destination port must be 1–65535 and the listener port 0–65535. For
        // example, "::1" passes the bracket checks while "[::1]" is rejected.
        if (string.IsNullOrWhiteSpace(target)
            || target.Length > 253
            || Uri.CheckHostName(target) == UriHostNameType.Unknown
            || target.StartsWith('[')
            || target.EndsWith(']')
            || target.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))
            || !int.TryParse(
                remotePort.Text,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out remote)
            || remote is < 1 or > 65535
            || !int.TryParse(
                localPort.Text,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out local)
            || local is < 0 or > 65535)
        {
            status.Text =
                "Enter a destination hostname or unbracketed IP address, a destination port from 1 to 65,535, and "
                + (IsRemote ? "a server listener" : "a local listener")
                + " port from 0 to 65,535.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Sorts the working list, then keeps profiles whose name or mode label contains the search
    /// text ignoring case; "socks" matches every SOCKS profile. It rebuilds the picker items in the
    /// same order.
    /// </summary>
    private void RefreshProfiles(Guid? selectedId = null)
    {
        profiles.Sort((left, right) =>
            StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name));
        var query = profileSearch.Text?.Trim() ?? "";
        visibleProfiles.Clear();
        visibleProfiles.AddRange(profiles.Where(profile =>
            profile.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || ModeLabel(profile.Mode).Contains(
                query,
                StringComparison.OrdinalIgnoreCase)));
        profilePicker.Items.Clear();
        foreach (var profile in visibleProfiles)
        {
            profilePicker.Items.Add(profile.Name + " · " + ModeLabel(profile.Mode));
        }
        // FindIndex gives -1 when the requested profile is filtered out, which clears the
        // selection.
        profilePicker.SelectedIndex =
            selectedId is null
                ? -1
                : visibleProfiles.FindIndex(profile => profile.Id == selectedId);
        RenderProfileControls();
    }

    /// <summary>
    /// Profile controls follow CanEditProfile: loading and deleting need a selection, saving needs
    /// the save callback, and saving as new needs a loaded profile to copy.
    /// </summary>
    private void RenderProfileControls()
    {
        var editable = CanEditProfile;
        // Looked up by id, so after the loaded profile is deleted this is null and the save button
        // reverts to creating a new profile.
        var editing = profiles.FirstOrDefault(profile => profile.Id == editingProfileId);
        profileSearch.IsEnabled = profilePicker.IsEnabled = newProfile.IsEnabled = editable;
        profileName.IsEnabled = editable && saveProfile is not null;
        loadProfile.IsEnabled = editable && SelectedProfile is not null;
        saveProfileButton.IsEnabled = editable && saveProfile is not null;
        saveProfileButton.Text = editing is null ? "Save new profile" : "Save profile";
        saveAsNew.IsEnabled = editable && saveProfile is not null && editing is not null;
        deleteProfileButton.IsEnabled = editable && deleteProfile is not null && SelectedProfile is not null;
        loadedProfile.Text = editing is null
            ? "No saved profile loaded."
            : $"Loaded profile: {editing.Name} · {ModeLabel(editing.Mode)}";
    }

    /// <summary>
    /// Any value other than Socks or Remote is labelled as local forwarding.
    /// </summary>
    private static string ModeLabel(TunnelMode value) => value switch
    {
        TunnelMode.Socks => "SOCKS proxy",
        TunnelMode.Remote => "Remote forwarding",
        _ => "Local forwarding",
    };

    /// <summary>
    /// Builds the text shown in the save and delete confirmations: the listener endpoint (0 shown
    /// as automatic), the route for the profile's mode, and the SSH server with any jump host.
    /// </summary>
    private string DescribeProfile(TunnelProfile profile)
    {
        var endpoint = "127.0.0.1:" + (profile.LocalPort == 0
            ? "automatic port"
            : profile.LocalPort.ToString(CultureInfo.InvariantCulture));
        var server = $"SSH server: {host.Name} ({host.Address}:{host.Port})"
            + (jump is null ? ""
                : $" via {jump.Host.Name} ({jump.Host.Address}:{jump.Host.Port})");
        return profile.Mode switch
        {
            TunnelMode.Socks =>
                $"SOCKS proxy on this device: {endpoint}\n{server}\nApplications choose destinations; configure remote DNS. No proxy authentication: other applications on this device can use it.",
            TunnelMode.Remote =>
                $"Requested server listener: {endpoint} → {profile.Destination}:{profile.RemotePort} reached from this device\n{server}\nServer GatewayPorts policy may expose the listener on other interfaces. This client cannot verify exposure; other server users can connect.",
            _ =>
                $"Local listener: {endpoint} → {profile.Destination}:{profile.RemotePort} reached from the SSH server\n{server}",
        };
    }

    /// <summary>
    /// Fills the form from the selected profile and marks it as the one being edited. Setting the
    /// mode index raises SelectedIndexChanged, which re-renders the mode-specific fields. Nothing
    /// is started.
    /// </summary>
    private void LoadProfile()
    {
        if (!CanEditProfile || SelectedProfile is not { } profile)
        {
            return;
        }
        mode.SelectedIndex = (int)profile.Mode;
        editingProfileId = profile.Id;
        profileName.Text = profile.Name;
        destination.Text = profile.Destination;
        remotePort.Text = profile.RemotePort.ToString(CultureInfo.InvariantCulture);
        localPort.Text = profile.LocalPort.ToString(CultureInfo.InvariantCulture);
        status.Text = $"Loaded {profile.Name}. Review and start the tunnel explicitly when ready.";
        RenderProfileControls();
    }

    /// <summary>
    /// Resets the form to the same defaults the fields start with and drops the edited profile, so
    /// the next save creates a new id.
    /// </summary>
    private void NewProfile()
    {
        if (!CanEditProfile)
        {
            return;
        }
        editingProfileId = null;
        profileName.Text = "";
        profilePicker.SelectedIndex = -1;
        destination.Text = "127.0.0.1";
        remotePort.Text = "";
        localPort.Text = "0";
        status.Text = "Enter a new route. Saving a profile does not open a tunnel.";
        RenderProfileControls();
    }

    /// <summary>
    /// With asNew, the edited profile is ignored and a new Guid is used, so the loaded profile is
    /// left unchanged. The route goes through the same validation as a start; the name is then
    /// limited to 1–100 characters with no control characters.
    /// </summary>
    private async Task SaveProfileAsync(bool asNew = false)
    {
        if (!CanEditProfile || saveProfile is null
            || !TryReadRoute(out var target, out var remote, out var local))
        {
            return;
        }
        var existing = asNew ? null : profiles.FirstOrDefault(profile => profile.Id == editingProfileId);
        var mode = (TunnelMode)this.mode.SelectedIndex;
        var name = profileName.Text?.Trim() ?? "";
        if (name.Length is < 1 or > 100 || name.Any(char.IsControl))
        {
            status.Text = "Use a profile name of 1–100 characters without control characters.";
            profileName.Focus();
            return;
        }
        // Held across the dialog and the save callback; it blocks starts and other profile edits,
        // and the finally block clears it.
        profileBusy = true;
        Render();
        try
        {
            var profile = new TunnelProfile(
                    existing?.Id ?? Guid.NewGuid(),
                    host.Id,
                    name,
                    target,
                    remote,
                    local)
                { Mode = mode };
            // Validation runs before the dialog. An exception here lands in the general catch and
            // shows the save-failure message.
            profile.Validate();
            if (!await DisplayAlertAsync(
                    "Save shared tunnel profile?",
                    $"{name}\n{DescribeProfile(profile)}\n\nThis saves encrypted team configuration. SOCKS and remote profiles require vault format 7: update the portal and every team client before saving. Local-only profiles keep the format required by their contents. Active tunnels stay unchanged; nothing starts automatically.",
                    "Save profile",
                    "Cancel"))
            {
                return;
            }
            // Checked before and after the callback, because the page may close while the dialog
            // or the save is pending.
            if (!ProfileActive)
            {
                return;
            }
            await saveProfile(profile, pageLifetime.Token);
            if (!ProfileActive)
            {
                return;
            }
            // Any older copy with the same id is replaced. RefreshProfiles then re-sorts and
            // selects the saved entry.
            profiles.RemoveAll(item => item.Id == profile.Id);
            profiles.Add(profile);
            editingProfileId = profile.Id;
            profileName.Text = profile.Name;
            RefreshProfiles(profile.Id);
            status.Text = "Team tunnel profile saved. Review and start separately when ready.";
        }
        catch (OperationCanceledException) when (!ProfileActive)
        {
            return;
        }
        catch (Exception)
        {
            if (ProfileActive)
            {
                status.Text =
                    "Profile could not be saved. Reload the vault before retrying if it changed elsewhere.";
            }
        }
        finally
        {
            profileBusy = false;
            if (!closing)
            {
                Render();
            }
        }
    }

    /// <summary>
    /// Deletes the selected profile after confirmation. It uses the same busy flag and closing
    /// checks as SaveProfileAsync and leaves running tunnels untouched.
    /// </summary>
    private async Task DeleteProfileAsync()
    {
        if (!CanEditProfile || deleteProfile is null
            || SelectedProfile is not { } profile)
        {
            return;
        }
        profileBusy = true;
        Render();
        try
        {
            if (!await DisplayAlertAsync(
                    "Delete shared tunnel profile?",
                    $"{profile.Name}\n{DescribeProfile(profile)}\n\nThis removes the saved route from the team vault. Active tunnels stay open until explicitly stopped.",
                    "Delete profile",
                    "Cancel"))
            {
                return;
            }
            if (!ProfileActive)
            {
                return;
            }
            await deleteProfile(profile.Id, pageLifetime.Token);
            if (!ProfileActive)
            {
                return;
            }
            profiles.RemoveAll(item => item.Id == profile.Id);
            // Clears the edit target only if it was the deleted profile, so a different loaded
            // profile stays loaded.
            if (editingProfileId == profile.Id)
            {
                editingProfileId = null;
            }
            RefreshProfiles();
            status.Text = "Team tunnel profile deleted. Active tunnels are unchanged.";
        }
        catch (OperationCanceledException) when (!ProfileActive)
        {
            return;
        }
        catch (Exception)
        {
            if (ProfileActive)
            {
                status.Text =
                    "Profile could not be deleted. Reload the vault before retrying if it changed elsewhere.";
            }
        }
        finally
        {
            profileBusy = false;
            if (!closing)
            {
                Render();
            }
        }
    }

    /// <summary>
    /// Waits for the tunnel to end off the UI thread, then dispatches back to it, since the
    /// dictionary and controls are used there. Exceptions are swallowed because the result is read
    /// from HasFailed.
    /// </summary>
    private async Task ObserveCompletionAsync(Guid id, SshLocalTunnel tunnel)
    {
        try
        {
            await tunnel.Completion.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Failures are represented by HasFailed below.
        }
        _ = Dispatcher.Dispatch(async () =>
        {
            // Skips the cleanup if the page is closing or the entry was already removed or
            // replaced, for example by a manual Stop.
            if (closing || !tunnels.TryGetValue(id, out var active)
                || !ReferenceEquals(active.Tunnel, tunnel))
            {
                return;
            }
            var failed = tunnel.HasFailed;
            // Captured so a stop-all that runs during StopAsync keeps its own status message.
            var observedGeneration = generation;
            await StopAsync(id);
            if (!closing && observedGeneration == generation)
            {
                status.Text = failed
                    ? "A tunnel connection failed and its listener was closed. Start a new tunnel explicitly to reconnect."
                    : "A tunnel stopped and its listener was closed.";
            }
        });
    }

    /// <summary>
    /// Rebuilds the whole active list on each call and derives every enabled and visible state from
    /// the current flags and mode.
    /// </summary>
    private void Render()
    {
        rows.Clear();
        count.Text = $"Active tunnels · {tunnels.Count} / {MaximumTunnels}"
            + (starting ? " · one start pending" : "");
        stopAll.IsEnabled = !closing && (starting || tunnels.Count > 0);
        // Start needs no start, profile operation or stop in progress and fewer than eight
        // tunnels.
        start.IsEnabled = !closing && !starting && !profileBusy
            && stoppingRequests == 0 && tunnels.Count < MaximumTunnels;
        remotePort.IsEnabled = localPort.IsEnabled = destination.IsEnabled =
            !starting && !closing && !profileBusy;
        mode.IsEnabled = CanEditProfile;
        remotePort.IsVisible = destination.IsVisible = !IsDynamic;
        proxyHelp.IsVisible = IsDynamic;
        remoteHelp.IsVisible = IsRemote;
        destinationLabel.IsVisible = destinationPortLabel.IsVisible = !IsDynamic;
        destinationLabel.Text = IsRemote
            ? "Destination host reached from this device"
            : "Destination host reached from the SSH server";
        destinationPortLabel.Text = IsRemote
            ? "Destination port reached from this device"
            : "Destination port reached from the SSH server";
        listenerPortLabel.Text = IsRemote
            ? "Requested SSH server listener port (0 selects a free port)"
            : "Local listener port (0 selects a free port)";
        destination.Placeholder = destinationLabel.Text;
        remotePort.Placeholder = destinationPortLabel.Text;
        localPort.Placeholder = listenerPortLabel.Text;
        RenderProfileControls();
        RenderRoutePreview();
        if (tunnels.Count == 0)
        {
            rows.Add(new Label
            {
                Text = starting
                    ? "Waiting for tunnel start…"
                    : "No tunnels are running. Load a profile or enter a route, then review and start.",
                TextColor = Colors.LightSlateGray,
                Margin = 12,
            });
        }
        // Each row's handlers capture the Guid rather than the entry, so they look the tunnel up
        // again when clicked.
        foreach (var (id, tunnel) in tunnels)
        {
            var row = new VerticalStackLayout
            {
                Spacing = 6,
                Padding = 12,
                BackgroundColor = Color.FromArgb("152238"),
            };
            row.Add(new Label
            {
                Text = tunnel.Dynamic
                    ? $"SOCKS5 · 127.0.0.1:{tunnel.Tunnel.BoundPort}"
                    : tunnel.Remote
                        ? $"Remote · requested server 127.0.0.1:{tunnel.Tunnel.BoundPort} → {tunnel.Destination}:{tunnel.DestinationPort} on client side"
                        : $"Local · 127.0.0.1:{tunnel.Tunnel.BoundPort} → {tunnel.Destination}:{tunnel.DestinationPort}",
                TextColor = Colors.White,
                FontAttributes = FontAttributes.Bold,
            });
            row.Add(new Label
            {
                Text = tunnel.Tunnel.IsRunning
                    ? tunnel.Remote
                        ? "Server listener accepted · interface exposure and destination reachability not verified"
                        : "Listening · destination reachability not verified"
                    : "Stopping",
                TextColor = Colors.LightSlateGray,
            });
            var tunnelActions = new HorizontalStackLayout
            {
                Spacing = 8,
            };
            var stop = new Button { Text = "Stop" };
            StyleButton(stop);
            stop.Clicked += async (_, _) => await StopAsync(id);
            tunnelActions.Add(stop);
            var copy = new Button
            {
                Text = tunnel.Remote
                    ? "Copy server loopback endpoint"
                    : "Copy local endpoint",
            };
            StyleButton(copy);
            copy.Clicked += async (_, _) =>
            {
                // Re-checked at click time, because the tunnel may have stopped after this row was
                // drawn.
                if (closing || !tunnels.TryGetValue(id, out var current)
                    || !current.Tunnel.IsRunning)
                {
                    return;
                }
                try
                {
                    await Clipboard.Default.SetTextAsync(
                        $"127.0.0.1:{current.Tunnel.BoundPort}");
                    if (!closing)
                    {
                        status.Text = current.Remote
                            ? "Server loopback endpoint copied. Use this on the SSH server, not on this device."
                            : "Local endpoint copied.";
                    }
                }
                catch (Exception)
                {
                    if (!closing)
                    {
                        status.Text = "Clipboard copy failed.";
                    }
                }
            };
            tunnelActions.Add(copy);
            row.Add(tunnelActions);
            rows.Add(row);
        }
    }

    /// <summary>
    /// The counter is raised before waiting for the gate, so the UI blocks starts while this call
    /// is queued. An id that is no longer present, for example already removed by stop-all or the
    /// observer, returns without effect.
    /// </summary>
    private async Task StopAsync(Guid id)
    {
        stoppingRequests++;
        if (!closing)
        {
            Render();
        }
        await stopGate.WaitAsync();
        try
        {
            if (!tunnels.Remove(id, out var active))
            {
                return;
            }
            // The tunnel's token is cancelled before disposal. Disposal errors are ignored, and
            // the stop source is disposed whatever happens.
            active.Stop.Cancel();
            try
            {
                await active.Tunnel.DisposeAsync();
            }
            catch (Exception)
            {
            }
            finally
            {
                active.Stop.Dispose();
            }
            if (!closing)
            {
                status.Text = "Tunnel stopped.";
            }
        }
        finally
        {
            stopGate.Release();
            stoppingRequests--;
            if (!closing)
            {
                Render();
            }
        }
    }

    /// <summary>
    /// Generation is raised and the pending start and prompts are cancelled before the gate is
    /// awaited, so an in-flight start sees itself superseded at its next check. The pending task is
    /// captured before awaiting, so it is still the task handled below.
    /// </summary>
    private async Task StopAllAsync()
    {
        generation++;
        sshChallenges?.Cancel();
        pending?.Cancel();
        var connecting = pendingStart;
        stoppingRequests++;
        if (!closing)
        {
            Render();
        }
        await stopGate.WaitAsync();
        try
        {
            if (connecting is not null)
            {
                try
                {
                    // Waits for the cancelled start to finish and disposes any tunnel it produced;
                    // a faulted or cancelled start lands in the catch.
                    await (await connecting).DisposeAsync();
                }
                catch (Exception)
                {
                    // A canceled start may observe cancellation or remote denial.
                }
            }
            // Takes a snapshot and empties the dictionary first, so observers and row buttons see
            // the tunnels as gone. Every token is cancelled before the tunnels are disposed one at
            // a time.
            var active = tunnels.Values.ToArray();
            tunnels.Clear();
            foreach (var item in active)
            {
                item.Stop.Cancel();
            }
            foreach (var item in active)
            {
                try
                {
                    await item.Tunnel.DisposeAsync();
                }
                catch (Exception)
                {
                }
                finally
                {
                    item.Stop.Dispose();
                }
            }
            if (!closing)
            {
                status.Text = "All tunnels stopped. Any pending start was canceled.";
            }
        }
        finally
        {
            stopGate.Release();
            stoppingRequests--;
            if (!closing)
            {
                Render();
            }
        }
    }

    /// <summary>
    /// Holds a running tunnel, the cancellation source it owns, and the route and kind used to draw
    /// its row.
    /// </summary>
    private sealed record ActiveTunnel(
        SshLocalTunnel Tunnel,
        CancellationTokenSource Stop,
        string Destination,
        int DestinationPort,
        bool Dynamic,
        bool Remote);

    /// <summary>
    /// Drops references to the credential, jump route, callback and profiles, and empties all
    /// visible text. Running tunnels are not touched here; StopAllAsync handles them.
    /// </summary>
    private void Clear()
    {
        connectionCurrent = null;
        credential = null;
        jump = null;
        destination.Text = "";
        remotePort.Text = "";
        localPort.Text = "";
        profiles.Clear();
        visibleProfiles.Clear();
        editingProfileId = null;
        profilePicker.Items.Clear();
        profileName.Text = "";
        profileSearch.Text = "";
        loadedProfile.Text = "";
        routePreview.Text = "";
        rows.Clear();
        status.Text = "";
        count.Text = "";
        Title = "Tunnels";
    }

    /// <summary>
    /// The first call marks the page closing, cancels page work, clears it and stops everything,
    /// then signals closeCleanup. Later callers only wait for that signal. Popping is skipped while
    /// a push is in progress, and ShowAsync calls this again after the push.
    /// </summary>
    private async Task CloseAsync()
    {
        if (!closing)
        {
            closing = true;
            sshChallenges?.Cancel();
            try
            {
                pageLifetime.Cancel();
                Clear();
                await StopAllAsync();
            }
            finally
            {
                closeCleanup.TrySetResult();
            }
        }
        else
        {
            await closeCleanup.Task;
        }
        if (!pushing)
        {
            await FinishCloseAsync();
        }
    }

    /// <summary>
    /// The guard stops re-entry while a pop is running. The page is popped only if it is on top of
    /// the modal stack, and completion is set even if popping fails.
    /// </summary>
    private async Task FinishCloseAsync()
    {
        if (finishing)
        {
            return;
        }
        finishing = true;
        try
        {
            if (sshChallenges is not null)
            {
                await sshChallenges.Dismissal;
            }
            if (navigation?.ModalStack.LastOrDefault() == this)
            {
                await navigation!.PopModalAsync();
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            finishing = false;
            completion.TrySetResult();
        }
    }

    /// <summary>
    /// Returning true suppresses the default back navigation; CloseAsync does the pop after
    /// stopping tunnels.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync();
        return true;
    }

    /// <summary>
    /// Resubscribes to the window the page is shown in, since a reappearing page may belong to a
    /// different window. If the page is already closing or its lifetime has ended, the close is
    /// queued on the dispatcher.
    /// </summary>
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
        if (closing || lifetime.IsCancellationRequested)
        {
            _ = Dispatcher.Dispatch(async () => await CloseAsync());
        }
    }

    /// <summary>
    /// Event handlers must return void, so this is async void; both Stopped and Destroying close
    /// the page.
    /// </summary>
    private async void WindowStopped(object? sender, EventArgs args) =>
        await CloseAsync();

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
    /// Still being in the modal stack means another modal covers this page, so it stays open. Once
    /// it has left the stack, it unsubscribes and closes.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        if (navigation?.ModalStack.Contains(this) != true)
        {
            Unsubscribe();
            _ = CloseAsync();
        }
    }

    /// <summary>
    /// Single use. If the lifetime is already cancelled, the page is cleared and its linked source
    /// disposed without showing it.
    /// </summary>
    public async Task ShowAsync(INavigation owner)
    {
        if (shown)
        {
            throw new InvalidOperationException("This tunnel manager was already shown.");
        }
        shown = true;
        if (lifetime.IsCancellationRequested)
        {
            Clear();
            pageLifetime.Dispose();
            return;
        }
        navigation = owner;
        pushing = true;
        // Cancellation of the caller's lifetime is marshalled to the dispatcher because it may
        // fire on another thread. The registration is removed when this method exits.
        using var cancellation = lifetime.Register(
            () => Dispatcher.Dispatch(async () => await CloseAsync()));
        try
        {
            // Closing that began during the push is finished here, now that pushing is false.
            await owner.PushModalAsync(this);
            pushing = false;
            if (closing || lifetime.IsCancellationRequested)
            {
                await CloseAsync();
            }
            // Waits until FinishCloseAsync has run.
            await completion.Task;
        }
        finally
        {
            // Runs the close path again (first time if the push threw) before final cleanup; a
            // second call only waits for closeCleanup.
            await CloseAsync();
            Clear();
            Unsubscribe();
            // Releases the link to the caller's lifetime; a later CloseAsync only awaits the cleanup.
            pageLifetime.Dispose();
        }
    }
}
