/*
 * Tests SSH sign-in against the test sshd: an endless command output must fail with an
 * IOException, and a keyboard-interactive handler must be closed when a sign-in times out or is
 * cancelled. Each prompt test drives the handler through TaskCompletionSource signals, so it can
 * cancel exactly while a prompt is open. A connection that the handler completes after a cancel
 * must still be closed, and a challenge with no prompts must not reach the handler.
 */
using System.Net;
using System.Net.Sockets;
using Dravonor.Ssh;
using Renci.SshNet.Common;
using static Dravonor.Tests.Ssh.SshServerTests;

namespace Dravonor.Tests.Ssh;

/// <summary>Output limit and sign-in prompt faults against the test sshd.</summary>
public class SshSignInTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own 30 s limit on every wait.
    /// </summary>
    readonly CancellationToken ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    /// <summary>
    /// `yes` prints without end, so its output can only stop at the runner's limit.
    /// </summary>
    [Fact]
    public async Task OutputOverTheLimitReportsTheLimit() => await Assert.ThrowsAsync<IOException>(
        () => new SshCommandRunner().RunAsync(HostFor(Password), Password, "yes", ct));

    [Fact]
    public async Task APromptRetiredWhileOpenLeavesTheProcessRunning()
    {
        // Completed only after the handler's finally block has run, including its 200 ms delay.
        var closed = new TaskCompletionSource();
        var interaction = new SshAuthenticationInteraction(async (_, token) =>
        {
            // The delay only ends when the token cancels, so the handler's return is never
            // reached.
            try { await Task.Delay(Timeout.Infinite, token); }
            finally { await Task.Delay(200); closed.SetResult(); }
            return [];
        });
        // The unanswered prompt is retired when the 15 s sign-in timeout disposes the client.
        await Assert.ThrowsAsync<SshOperationTimeoutException>(() => SftpSession.ConnectAsync(HostFor(null, port: "PROMPT_PORT"), null, ct, null, interaction));
        await closed.Task.WaitAsync(ct);
        // SSH.NET's prompt thread carries on just after the handler closes.
        await Task.Delay(1000);
    }

    [Fact]
    public async Task CancellingAStartClosesItsOpenPrompt()
    {
        var opened = new TaskCompletionSource();
        var interaction = new SshAuthenticationInteraction(async (_, token) =>
        {
            // Signals that the prompt is showing, so the cancel below lands while it is open.
            opened.SetResult();
            await Task.Delay(Timeout.Infinite, token);
            return [];
        });
        using var cancel = new CancellationTokenSource();
        var start = SshLocalTunnel.StartAsync(HostFor(null, port: "PROMPT_PORT"), null, "127.0.0.1", 1, 0, cancel.Token, null, interaction);
        await opened.Task.WaitAsync(ct);
        cancel.Cancel();
        // ThrowsAnyAsync also accepts TaskCanceledException, and the 30 s wait keeps a hung start
        // from stalling the test.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => start.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task AFileConnectionThatFinishesAfterItsCancelIsClosed()
    {
        // A relay to the prompt port shows when the client closes its end.
        using var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        // Forwards both ways between one client and the prompt port; the task ends once the
        // client's side of the copy ends.
        var clientClosed = Task.Run(async () =>
        {
            using var client = await relay.AcceptTcpClientAsync(ct);
            using var server = new TcpClient();
            await server.ConnectAsync(Settings["HOST"], int.Parse(Settings["PROMPT_PORT"]), ct);
            _ = server.GetStream().CopyToAsync(client.GetStream(), ct);
            await client.GetStream().CopyToAsync(server.GetStream(), ct);
        });
        var opened = new TaskCompletionSource();
        var answer = new TaskCompletionSource();
        // Ignores its token and waits for `answer`, so the sign-in succeeds only after the cancel.
        var interaction = new SshAuthenticationInteraction(async (challenge, _) =>
        {
            opened.SetResult();
            await answer.Task;
            // Answers each prompt with the password.
            return challenge.Prompts.Select(_ => Settings["PASSWORD"]).ToArray();
        });
        using var cancel = new CancellationTokenSource();
        // Keeps the prompt host settings but points the connection at the relay's free port.
        var host = HostFor(null, port: "PROMPT_PORT") with { Port = ((IPEndPoint)relay.LocalEndpoint).Port };
        var connect = SftpSession.ConnectAsync(host, null, cancel.Token, null, interaction);
        await opened.Task.WaitAsync(ct);
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => connect);
        // The sign-in completes after the cancel; the connection it opens is closed.
        answer.SetResult();
        await clientClosed.WaitAsync(ct);
    }

    [Fact]
    public async Task ARequestWithoutPromptsIsAnsweredWithoutAsking()
    {
        var asked = new List<int>();
        var interaction = new SshAuthenticationInteraction((challenge, _) =>
        {
            // Records the prompt count of each challenge that reaches the handler.
            asked.Add(challenge.Prompts.Count);
            return Task.FromResult<IReadOnlyList<string>>(challenge.Prompts.Select(_ => Settings["PASSWORD"]).ToArray());
        });
        await using var sftp = await SftpSession.ConnectAsync(HostFor(null, port: "PROMPT_PORT"), null, ct, null, interaction);
        // Exactly one call with one prompt, so any challenge with no prompts never reached the
        // handler.
        Assert.Equal([1], asked);
    }
}
