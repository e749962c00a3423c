using System.Text;
using Dravonor.Core;
using Renci.SshNet;

namespace Dravonor.Ssh;

/// <summary>Creates SSH clients that trust only the host's pinned host-key fingerprint.</summary>
internal static class SshConnection
{
    public static SshClient Create(Host host, Credential credential)
    {
        // A host without a well-formed pin is refused here, so no connection is opened until its
        // fingerprint has been recorded.
        if (host.Protocol != ConnectionProtocol.Ssh || !SshHostKey.IsValidPin(host.HostKeySha256))
        {
            throw new ArgumentException("SSH requires a verified OpenSSH SHA256 host-key fingerprint.");
        }
        // The credential must match the host's recorded credential id, so a password is only sent
        // to the host it belongs to.
        if (host.CredentialId != credential.Id)
        {
            throw new ArgumentException("The credential does not belong to the selected host.");
        }
        var client = new SshClient(host.Address, host.Port, host.Username, credential.Password);
        client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(15);
        client.KeepAliveInterval = TimeSpan.FromSeconds(20);
        // Trust is an exact ordinal match against the stored pin; any other key ends the
        // connection before authentication.
        client.HostKeyReceived += (_, args) => args.CanTrust = string.Equals(
            SshHostKey.Fingerprint(args.HostKey),
            host.HostKeySha256,
            StringComparison.Ordinal);
        return client;
    }
}

/// <summary>Interactive SSH shell paired with a pinned SSH host-key fingerprint.</summary>
public sealed partial class SshTerminalSession : ITerminalSession, IAsyncDisposable
{
    private readonly SshClient client;
    private readonly ShellStream shell;
    private readonly Task receive;
    private int disposed;
    private int readerStarted;
    /// <summary>
    /// With capacity 64 and Wait mode, the receive loop pauses when the consumer falls behind,
    /// which bounds buffered output.
    /// </summary>
    private readonly System.Threading.Channels.Channel<string> output = System.Threading.Channels.Channel.CreateBounded<string>(
        new System.Threading.Channels.BoundedChannelOptions(64)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait
        });
    private readonly SemaphoreSlim writer = new(1, 1);

    private SshTerminalSession(SshClient client, ShellStream shell)
    {
        this.client = client;
        this.shell = shell;
        // The receive loop starts as soon as the session exists, so output is queued even before a
        // reader attaches.
        receive = Task.Run(Receive);
    }

    /// <summary>Completes when the remote shell's bounded output reader exits.</summary>
    public Task Completion => receive;

    /// <summary>Opens and authenticates an interactive shell before returning the live session.</summary>
    public static async Task<SshTerminalSession> ConnectAsync(
        Host host,
        Credential credential,
        int columns = 80,
        int rows = 24,
        CancellationToken ct = default)
    {
        var client = SshConnection.Create(host, credential);
        // Disposing the client on cancellation aborts a connect that would otherwise block.
        using var registration = ct.Register(client.Dispose);
        await client.ConnectAsync(ct).ConfigureAwait(false);
        try
        {
            // Creating the shell stream blocks, so it runs on the thread pool rather than the
            // caller's context.
            var shell = await Task.Run(
                () => client.CreateShellStream("xterm-256color", (uint)columns, (uint)rows, 0, 0, 4096)).ConfigureAwait(false);
            return new SshTerminalSession(client, shell);
        }
        catch
        {
            // Once the session exists it owns the client; until then this path has to dispose it.
            client.Dispose();
            throw;
        }
    }

    /// <summary>Reads UTF-8 interactive output produced by the remote shell.</summary>
    public async IAsyncEnumerable<string> ReadOutputAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // The channel allows only one reader, so a second call fails instead of splitting the
        // output.
        if (Interlocked.Exchange(ref readerStarted, 1) != 0)
        {
            throw new InvalidOperationException("A terminal session supports one output reader.");
        }
        // Cancelling the read closes the whole session, not just this enumeration.
        using var registration = ct.Register(Close);
        await foreach (var chunk in output.Reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            yield return chunk;
        }
    }

    /// <summary>Sends UTF-8 keystrokes or bounded pasted text to the shell.</summary>
    public async ValueTask SendAsync(string input, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Input is limited to 65,536 UTF-16 characters; the encoded bytes can be longer.
        if (input.Length > 65_536)
        {
            throw new ArgumentException("Terminal input is limited to 64 KiB per write.");
        }
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        // The semaphore keeps concurrent sends from interleaving their bytes on the shell stream.
        await writer.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var bytes = Encoding.UTF8.GetBytes(input);
            // Write and Flush block on the network, so they run on the thread pool.
            await Task.Run(() =>
            {
                shell.Write(bytes, 0, bytes.Length);
                shell.Flush();
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            writer.Release();
        }
    }

    /// <summary>Updates the remote pseudo-terminal dimensions.</summary>
    public void Resize(int columns, int rows)
    {
        ValidateSize(columns, rows);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        shell.ChangeWindowSize((uint)columns, (uint)rows, 0, 0);
    }

    private static void ValidateSize(int columns, int rows)
    {
        if (columns is < 1 or > 1_000 || rows is < 1 or > 1_000)
        {
            throw new ArgumentOutOfRangeException(nameof(columns), "Terminal dimensions must be between 1 and 1000.");
        }
    }

    private void Close()
    {
        // The exchange makes Close idempotent, so cancellation and disposal can both call it
        // without double-disposing.
        if (Interlocked.Exchange(ref disposed, 1) != 0) { return; }
        shell.Dispose();
        client.Dispose();
    }

    /// <summary>Aborts the SSH connection and waits for the receive task to quiesce.</summary>
    public async ValueTask DisposeAsync()
    {
        Close();
        // Awaiting the receive task makes sure the loop has stopped touching the disposed stream
        // before disposal completes.
        await receive.ConfigureAwait(false);
    }
}
