using Dravonor.Ssh;
using Renci.SshNet.Common;
using static Dravonor.Tests.Ssh.SshServerTests;

namespace Dravonor.Tests.Ssh;

/// <summary>Output limit and sign-in prompt faults against the test sshd.</summary>
public class SshSignInTests
{
    readonly CancellationToken ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    [Fact]
    public async Task OutputOverTheLimitReportsTheLimit() => await Assert.ThrowsAsync<IOException>(
        () => new SshCommandRunner().RunAsync(HostFor(Password), Password, "yes", ct));

    [Fact]
    public async Task APromptRetiredWhileOpenLeavesTheProcessRunning()
    {
        var closed = new TaskCompletionSource();
        var interaction = new SshAuthenticationInteraction(async (_, token) =>
        {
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
            opened.SetResult();
            await Task.Delay(Timeout.Infinite, token);
            return [];
        });
        using var cancel = new CancellationTokenSource();
        var start = SshLocalTunnel.StartAsync(HostFor(null, port: "PROMPT_PORT"), null, "127.0.0.1", 1, 0, cancel.Token, null, interaction);
        await opened.Task.WaitAsync(ct);
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => start.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task ARequestWithoutPromptsIsAnsweredWithoutAsking()
    {
        var asked = new List<int>();
        var interaction = new SshAuthenticationInteraction((challenge, _) =>
        {
            asked.Add(challenge.Prompts.Count);
            return Task.FromResult<IReadOnlyList<string>>(challenge.Prompts.Select(_ => Settings["PASSWORD"]).ToArray());
        });
        await using var sftp = await SftpSession.ConnectAsync(HostFor(null, port: "PROMPT_PORT"), null, ct, null, interaction);
        Assert.Equal([1], asked);
    }
}
