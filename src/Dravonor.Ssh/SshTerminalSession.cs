/*
 * Runs an interactive SSH shell as a terminal session. ConnectAsync opens a client through
 * SshConnection and then an xterm-256color shell stream. A background Receive loop decodes shell
 * bytes as UTF-8 into a bounded channel, which a single caller drains through ReadOutputAsync.
 * Writes are serialized by a semaphore. Close runs at most once, guarded by the disposed flag, and
 * is reached through DisposeAsync, through cancelling the reader, or when the client's route task
 * ends.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using Dravonor.Core;
using Renci.SshNet;

namespace Dravonor.Ssh;

public sealed partial class SshTerminalSession : ITerminalSession
{
    private readonly SshClient client;
    private readonly ShellStream shell;
    private readonly Task receive;
    private int disposed;
    /// <summary>
    /// Set to 1 by the first ReadOutputAsync call, which enforces the channel's SingleReader
    /// option.
    /// </summary>
    private int readerStarted;
    /// <summary>
    /// With 64 slots and Wait mode, Receive stops reading the shell while the reader lags, so
    /// unread output cannot grow without limit.
    /// </summary>
    private readonly Channel<string> output = Channel.CreateBounded<string>(new BoundedChannelOptions(64)
    {
        SingleReader = true,
        SingleWriter = true,
        FullMode = BoundedChannelFullMode.Wait
    });
    private readonly SemaphoreSlim writer = new(1, 1);

    private SshTerminalSession(SshClient client, ShellStream shell)
    {
        this.client = client;
        this.shell = shell;
        receive = Task.Run(Receive);
        // When a task is returned for this client, the session closes once that task completes.
        var routeCompletion = SshConnection.RouteCompletion(client);
        if (routeCompletion is not null)
            _ = CloseWhenRouteEndsAsync(routeCompletion);
    }

    private async Task CloseWhenRouteEndsAsync(Task routeCompletion)
    {
        await routeCompletion.ConfigureAwait(false);
        await Task.Run(Close).ConfigureAwait(false);
    }

    public Task Completion => receive;

    public static async Task<SshTerminalSession> ConnectAsync(
        Host host,
        Credential credential,
        int columns = 80,
        int rows = 24,
        CancellationToken ct = default,
        SshJumpRoute? jump = null,
        SshAuthenticationInteraction? interaction = null)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(credential);
        ValidateSize(columns, rows);

        var client = await SshConnection.ConnectAsync(
            host,
            credential,
            ct,
            jump: jump,
            interaction: interaction).ConfigureAwait(false);
        try
        {
            // Shell creation blocks, so it runs on the thread pool. The token only stops it before
            // it starts.
            var shell = await Task.Run(
                () => client.CreateShellStream("xterm-256color", (uint)columns, (uint)rows, 0, 0, 4096),
                ct).ConfigureAwait(false);
            return new SshTerminalSession(client, shell);
        }
        catch
        {
            // The session never took ownership of the client, so it must be released here.
            client.Dispose();
            throw;
        }
    }

    public async IAsyncEnumerable<string> ReadOutputAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        if (Interlocked.Exchange(ref readerStarted, 1) != 0)
            throw new InvalidOperationException("A terminal session supports one output reader.");

        // Cancelling the reader closes the whole session, not just this enumeration.
        using var cancellation = ct.Register(Close);
        await foreach (var item in output.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            yield return item;
    }

    public async ValueTask SendAsync(string input, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The limit counts UTF-16 chars, so the encoded bytes can exceed 64 KiB.
        if (input.Length > 64 * 1024) throw new ArgumentException("Terminal input is limited to 64 KiB per write.");
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        await writer.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var bytes = Encoding.UTF8.GetBytes(input);
            await Task.Run(() =>
            {
                shell.Write(bytes, 0, bytes.Length);
                shell.Flush();
            }, ct).ConfigureAwait(false);
        }
        finally { writer.Release(); }
    }

    public void Resize(int columns, int rows)
    {
        ValidateSize(columns, rows);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        shell.ChangeWindowSize((uint)columns, (uint)rows, 0, 0);
    }

    private static void ValidateSize(int columns, int rows)
    {
        // For example, columns 0 or rows 1001 throws. The parameter name is always columns.
        if (columns is < 1 or > 1000 || rows is < 1 or > 1000)
            throw new ArgumentOutOfRangeException(nameof(columns), "Terminal dimensions must be between 1 and 1000.");
    }

    private async Task Receive()
    {
        // The decoder keeps a UTF-8 sequence split across reads until its last byte arrives.
        var decoder = Encoding.UTF8.GetDecoder();
        var bytes = new byte[4096];
        // Sized for the worst case of 4096 bytes, so GetChars never overflows.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
        try
        {
            int read;
            while ((read = await shell.ReadAsync(bytes).ConfigureAwait(false)) > 0)
            {
                var count = decoder.GetChars(bytes, 0, read, chars, 0);
                // Count is 0 when a read held only part of a multi-byte sequence.
                if (count > 0) await output.Writer.WriteAsync(new string(chars, 0, count)).ConfigureAwait(false);
            }
            // A zero-byte read means the shell stream ended, so readers finish normally.
            output.Writer.TryComplete();
        }
        catch (Exception ex) { output.Writer.TryComplete(ex); }
    }

    private void Close()
    {
        // Later calls return at once, so shell and client are disposed only once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Completing the channel also frees a receive loop waiting on a full channel.
        output.Writer.TryComplete();
        shell.Dispose();
        client.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        Close();
        // Receive catches its own exceptions, so a read failure reaches the output reader instead
        // of this await.
        await receive.ConfigureAwait(false);
    }
}
