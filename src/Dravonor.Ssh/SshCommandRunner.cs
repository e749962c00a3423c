using System.Text;
using Dravonor.Core;
using Renci.SshNet;

namespace Dravonor.Ssh;

/// <summary>Runs a discrete SSH command with a per-command timeout and cancellation.</summary>
public sealed class SshCommandRunner : ICommandRunner
{
    /// <summary>Limits command output size per stream to prevent memory exhaustion; excess output closes the session.</summary>
    public const int MaximumOutputCharacters = 524_288;

    /// <summary>Executes one command over a fresh SSH connection and returns its exit status.</summary>
    public async Task<CommandResult> RunAsync(
        Host host,
        Credential? credential,
        string command,
        CancellationToken ct)
    {
        // A fresh client per call means no connection state is shared between commands.
        using var client = SshConnection.Create(host, credential);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        // Disposing the client when the linked token fires is what aborts a blocked connect or
        // execute, for both the caller's cancellation and the two-minute limit.
        using var registration = timeout.Token.Register(client.Dispose);
        await client.ConnectAsync(timeout.Token).ConfigureAwait(false);
        using var sshCommand = client.CreateCommand(command);
        // Both streams are drained while the command runs, so the remote side is not left waiting
        // on a full channel before exit.
        var stdout = ReadBoundedAsync(sshCommand.OutputStream, timeout);
        var stderr = ReadBoundedAsync(sshCommand.ExtendedOutputStream, timeout);
        // A cancel from the output limit reports the reader's IOException, not the cancellation.
        try { await sshCommand.ExecuteAsync(timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { await Task.WhenAll(stdout, stderr).ConfigureAwait(false); throw; }
        return new CommandResult(
            host.Id,
            sshCommand.ExitStatus,
            await stdout.ConfigureAwait(false),
            await stderr.ConfigureAwait(false));
    }

    private static async Task<string> ReadBoundedAsync(Stream stream, CancellationTokenSource stop)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8, true, 4_096, leaveOpen: true);
        var buffer = new char[4_096];
        var output = new StringBuilder();
        while (true)
        {
            var read = await reader.ReadAsync(buffer, stop.Token).ConfigureAwait(false);
            if (read == 0)
            {
                return output.ToString();
            }
            // The check runs before appending, so a stream may hold exactly 524,288 characters but
            // never one more.
            if (output.Length + read > MaximumOutputCharacters)
            {
                // Cancelling the shared source disposes the client through the registration above,
                // which also stops the other stream's reader.
                await stop.CancelAsync().ConfigureAwait(false);
                throw new IOException("Command output exceeded the 524,288-character limit per stream. The connection was closed.");
            }
            output.Append(buffer, 0, read);
        }
    }
}
