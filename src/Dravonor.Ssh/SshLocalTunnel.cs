/*
 * Opens an SSH connection and runs one port forward over it: a local listener, a dynamic SOCKS
 * listener, or a listener on the server. The factories validate their inputs, connect through
 * SshConnection, build the forwarded port and start it under the lifecycle lock. Any stop trigger
 * (cancellation, a client or port error, the port closing, the watcher loop, or DisposeAsync) goes
 * through RequestStop. In RequestStop only the first call counts, and it schedules cleanup on the
 * thread pool. Cleanup waits for the same lock, disposes the client and port, and completes
 * Completion, which DisposeAsync awaits.
 */
using System.Net;
using Dravonor.Core;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Dravonor.Ssh;

/// <summary>One SSH local listener usable by HTTP or arbitrary protocol clients.</summary>
public sealed partial class SshLocalTunnel : IAsyncDisposable
{
    private readonly SshClient client;
    private readonly ForwardedPort port;
    private CancellationTokenRegistration cancellation;
    /// <summary>
    /// Serialises startup and cleanup, so a stop requested during startup waits until
    /// StartCoreAsync releases the lock.
    /// </summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    /// <summary>
    /// Continuations of Completion do not run inline on the cleanup thread.
    /// </summary>
    private readonly TaskCompletionSource completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// stopping goes from 0 to 1 once. failed is 1 when the stop came from an error or a disposal
    /// threw.
    /// </summary>
    private int stopping, failed;

    private SshLocalTunnel(SshClient client, ForwardedPort port)
    { this.client = client; this.port = port; }

    public int BoundPort { get; private set; }
    public bool HasFailed => Volatile.Read(ref failed) != 0;
    public Task Completion => completion.Task;
    public bool IsRunning
    {
        get
        {
            // Reports false as soon as a stop is requested, before cleanup has finished.
            if (Volatile.Read(ref stopping) != 0) return false;
            try { return client.IsConnected && port.IsStarted; }
            catch (ObjectDisposedException) { return false; }
        }
    }

    public static Task<SshLocalTunnel> StartAsync(Host host, Credential? credential,
        string remoteHost, int remotePort, int localPort = 0,
        CancellationToken ct = default, SshJumpRoute? jump = null,
        SshAuthenticationInteraction? interaction = null)
        => StartAuthenticatedAsync(host, credential, remoteHost, remotePort, localPort,
            ct, jump, interaction, SshAuthenticationRole.Target);

    /// <summary>Starts a local listener authenticated for the given role.</summary>
    internal static async Task<SshLocalTunnel> StartAuthenticatedAsync(Host host,
        Credential? credential, string remoteHost, int remotePort, int localPort = 0,
        CancellationToken ct = default, SshJumpRoute? jump = null,
        SshAuthenticationInteraction? interaction = null,
        SshAuthenticationRole role = SshAuthenticationRole.Target)
    {
        // Bracketed addresses are rejected. For example, "[::1]" fails here, while "::1" passes.
        if (string.IsNullOrWhiteSpace(remoteHost) || remoteHost.Length > 253 ||
            Uri.CheckHostName(remoteHost) == UriHostNameType.Unknown ||
            remoteHost.Any(char.IsControl) || remoteHost.StartsWith('[') || remoteHost.EndsWith(']'))
            throw new ArgumentException(
                "Enter a destination hostname or unbracketed IP address.", nameof(remoteHost));
        if (remotePort is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(remotePort));
        if (localPort is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(localPort));
        // The port is built only after the connection succeeds. Local port 0 leaves the choice to
        // the system, and the actual port is read back as BoundPort.
        return await ConnectAsync(host, credential, () =>
                new ForwardedPortLocal("127.0.0.1", (uint)localPort, remoteHost, (uint)remotePort),
            ct, jump, interaction, role).ConfigureAwait(false);
    }

    /// <summary>Starts a dynamic (SOCKS) listener on the local loopback interface.</summary>
    public static Task<SshLocalTunnel> StartDynamicAsync(Host host, Credential? credential,
        int localPort = 0, CancellationToken ct = default, SshJumpRoute? jump = null,
        SshAuthenticationInteraction? interaction = null)
    {
        if (localPort is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(localPort));
        return ConnectAsync(host, credential,
            () => new ForwardedPortDynamic("127.0.0.1", (uint)localPort), ct, jump,
            interaction, SshAuthenticationRole.Target);
    }

    /// <summary>Starts a reverse tunnel bound on the SSH server's loopback interface.</summary>
    public static async Task<SshLocalTunnel> StartRemoteAsync(Host host, Credential? credential,
        string localHost, int localPort, int remotePort = 0, CancellationToken ct = default,
        SshJumpRoute? jump = null, SshAuthenticationInteraction? interaction = null)
    {
        if (string.IsNullOrWhiteSpace(localHost) || localHost.Length > 253 ||
            Uri.CheckHostName(localHost) == UriHostNameType.Unknown ||
            localHost.Any(char.IsControl) || localHost.StartsWith('[') || localHost.EndsWith(']'))
            throw new ArgumentException(
                "Enter a destination hostname or unbracketed IP address.", nameof(localHost));
        if (localPort is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(localPort));
        if (remotePort is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(remotePort));
        ct.ThrowIfCancellationRequested();
        // The destination is resolved on this machine and only the first address is used. The
        // listener binds to the server's loopback interface.
        var addresses = await Dns.GetHostAddressesAsync(localHost, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        if (addresses.Length == 0)
            throw new IOException("The client destination could not be resolved.");
        return await ConnectAsync(host, credential, () =>
                new ForwardedPortRemote(IPAddress.Loopback, (uint)remotePort,
                    addresses[0], (uint)localPort), ct, jump,
            interaction, SshAuthenticationRole.Target).ConfigureAwait(false);
    }

    private static async Task<SshLocalTunnel> ConnectAsync(Host host, Credential? credential,
        Func<ForwardedPort> port, CancellationToken ct, SshJumpRoute? jump,
        SshAuthenticationInteraction? interaction, SshAuthenticationRole role)
    {
        // If building the port throws, the client is disposed here. After that, the tunnel's
        // DisposeAsync owns it.
        var client = await SshConnection.ConnectAsync(host, credential, ct, jump, interaction, role)
            .ConfigureAwait(false);
        SshLocalTunnel tunnel;
        try { tunnel = new SshLocalTunnel(client, port()); }
        catch { client.Dispose(); throw; }
        try { await tunnel.StartCoreAsync(ct).ConfigureAwait(false); }
        catch { await tunnel.DisposeAsync().ConfigureAwait(false); throw; }
        // Runs in the background for the tunnel's lifetime and ends once Completion is done.
        _ = tunnel.ObserveConnectionAsync();
        return tunnel;
    }

    private async Task StartCoreAsync(CancellationToken ct)
    {
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            // If ct is already cancelled, Register runs RequestStop(false) at once and the next
            // line throws. The catch's RequestStop is then ignored, and cleanup waits for this
            // lock to be released.
            cancellation = ct.Register(() => RequestStop(false));
            ct.ThrowIfCancellationRequested();
            client.ErrorOccurred += ErrorOccurred;
            port.Exception += ErrorOccurred;
            port.Closing += PortClosing;
            await Task.Run(() =>
            {
                client.AddForwardedPort(port);
                port.Start();
            }, ct).ConfigureAwait(false);
            // The checked cast throws instead of wrapping if the reported unsigned port does not
            // fit an int.
            BoundPort = checked((int)(port switch
            {
                ForwardedPortLocal local => local.BoundPort,
                ForwardedPortDynamic dynamic => dynamic.BoundPort,
                ForwardedPortRemote remote => remote.BoundPort,
                _ => throw new InvalidOperationException("Unsupported tunnel type.")
            }));
            if (BoundPort is < 1 or > 65535)
                throw new IOException("The SSH listener did not return a valid bound port.");
            ct.ThrowIfCancellationRequested();
            // An error or closing event raised during startup may already have requested a stop.
            if (Volatile.Read(ref stopping) != 0 || !IsRunning)
                throw new IOException("The SSH tunnel stopped while starting.");
        }
        catch
        {
            // A stop caused by cancellation is not recorded as a failure.
            RequestStop(!ct.IsCancellationRequested);
            throw;
        }
        finally { lifecycle.Release(); }
    }

    private void ErrorOccurred(object? sender, ExceptionEventArgs args) => RequestStop(true);
    private void PortClosing(object? sender, EventArgs args) => RequestStop(true);

    private async Task ObserveConnectionAsync()
    {
        // A null route completion is treated as never completing. The loop re-checks every 250 ms
        // or as soon as Completion finishes.
        var routeCompletion = SshConnection.RouteCompletion(client);
        while (!completion.Task.IsCompleted)
        {
            if (!IsRunning || routeCompletion?.IsCompleted == true)
            { RequestStop(true); return; }
            await Task.WhenAny(completion.Task, Task.Delay(TimeSpan.FromMilliseconds(250)))
                .ConfigureAwait(false);
        }
    }

    private void RequestStop(bool failure)
    {
        // The first caller decides the failed flag. For example, a DisposeAsync after an error
        // leaves failed at 1.
        if (Interlocked.CompareExchange(ref stopping, 1, 0) != 0) return;
        if (failure) Volatile.Write(ref failed, 1);
        // Cleanup runs on the thread pool, not on the thread that raised the stop, such as an
        // SSH.NET event or the cancellation callback.
        _ = Task.Run(CleanupAsync);
    }

    private async Task CleanupAsync()
    {
        await lifecycle.WaitAsync().ConfigureAwait(false);
        // The finally block always completes Completion, even if cleanup throws.
        try
        {
            // Handlers are detached first. A throwing Dispose marks the tunnel failed but does not
            // skip the other Dispose.
            client.ErrorOccurred -= ErrorOccurred;
            port.Exception -= ErrorOccurred;
            port.Closing -= PortClosing;
            try { client.Dispose(); } catch (Exception) { Volatile.Write(ref failed, 1); }
            try { port.Dispose(); } catch (Exception) { Volatile.Write(ref failed, 1); }
        }
        finally { cancellation.Dispose(); lifecycle.Release(); completion.TrySetResult(); }
    }

    /// <summary>
    /// Requests a normal stop, which is ignored if a stop is already under way, then waits for
    /// cleanup. A repeated call awaits the same task.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        RequestStop(false);
        await completion.Task.ConfigureAwait(false);
    }
}
