/*
 * Provides an SFTP client that owns the authentication objects, the private key and the optional
 * tunnel it was built with, and releases all of them when it is disposed. The other class,
 * SshAuthenticationAttempt, runs keyboard-interactive sign-in by passing the server's prompts to
 * an application interaction and blocking until answers come back. CreateInteractive builds an
 * attempt and an optional key or password method, and hands both to the client. Disposal retires
 * the attempt first, then disposes the base client, then the primary method, the key and the
 * tunnel in that order.
 */
using Dravonor.Core;
using Renci.SshNet;

namespace Dravonor.Ssh;

/// <summary>A target client whose disposal also releases its authenticator.</summary>
internal sealed class OwnedSftpClient : SftpClient, IOwnedAuthentication
{
    /// <summary>
    /// Set from 0 to 1 by the first managed Dispose call, so the cleanup below runs at most once
    /// even with concurrent callers.
    /// </summary>
    private int disposalStarted;
    private AuthenticationMethod? ownedPrimary;
    private PrivateKeyFile? ownedKey;
    private SshLocalTunnel? bridge;
    public SshAuthenticationAttempt? Authentication { get; }

    /// <summary>
    /// Password client: it owns only the bridge and has no Authentication.
    /// </summary>
    public OwnedSftpClient(string address, int port, string username,
        string password, SshLocalTunnel? bridge) : base(address, port, username, password) =>
        this.bridge = bridge;
    /// <summary>
    /// Key client: it owns the key and the bridge.
    /// </summary>
    public OwnedSftpClient(string address, int port, string username,
        PrivateKeyFile key, SshLocalTunnel? bridge)
        : base(address, port, username, new IPrivateKeySource[] { key })
    { ownedKey = key; this.bridge = bridge; }

    internal static OwnedSftpClient CreateInteractive(
        string address, int port, Host host, Credential? credential, PrivateKeyFile? key,
        SshLocalTunnel? bridge, SshAuthenticationInteraction? interaction)
    {
        SshAuthenticationAttempt? attempt = null;
        AuthenticationMethod? primary = null;
        try
        {
            attempt = new(host, SshAuthenticationRole.Target, interaction);
            // A primary method is built only when a credential is given. A key takes precedence
            // over the password.
            if (credential is not null)
                primary = key is not null
                    ? new PrivateKeyAuthenticationMethod(host.Username, key)
                    : new PasswordAuthenticationMethod(host.Username, credential.Password);
            // The stored credential is listed ahead of keyboard-interactive. With no credential,
            // prompting is the only method.
            var methods = primary is null
                ? new AuthenticationMethod[] { attempt.Method }
                : new[] { primary, attempt.Method };
            // If anything here throws, the catch below retires the attempt and disposes the
            // primary method. The key and bridge are left to the caller.
            return new(
                new Renci.SshNet.ConnectionInfo(address, port, host.Username, methods),
                key, bridge, attempt, primary);
        }
        catch { attempt?.Retire(); primary?.Dispose(); throw; }
    }

    private OwnedSftpClient(Renci.SshNet.ConnectionInfo connection, PrivateKeyFile? key,
        SshLocalTunnel? bridge, SshAuthenticationAttempt attempt,
        AuthenticationMethod? primary) : base(connection)
    {
        Authentication = attempt; ownedPrimary = primary;
        ownedKey = key; this.bridge = bridge;
    }

    protected override void Dispose(bool disposing)
    {
        // Only the disposing path is guarded. A finalizer call (disposing false) goes straight to
        // the base class.
        if (disposing && Interlocked.Exchange(ref disposalStarted, 1) != 0) return;
        // Retiring first cancels the token that Prompt is blocked on, so a pending prompt unblocks
        // instead of stalling disposal.
        if (disposing) Authentication?.Retire();
        try { base.Dispose(disposing); }
        finally
        {
            if (disposing)
            {
                // The nested finally blocks dispose the primary method, the key and the bridge
                // even if an earlier step throws. The bridge's async disposal is waited on
                // synchronously here.
                try { Interlocked.Exchange(ref ownedPrimary, null)?.Dispose(); }
                finally
                {
                    try { Interlocked.Exchange(ref ownedKey, null)?.Dispose(); }
                    finally { Interlocked.Exchange(ref bridge, null)?.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
                }
            }
        }
    }
}

/// <summary>Keyboard-interactive authentication that hands the server's prompts to the application.</summary>
internal sealed class SshAuthenticationAttempt
{
    private readonly Host host;
    private readonly SshAuthenticationRole role;
    private readonly SshAuthenticationInteraction? interaction;
    private readonly KeyboardInteractiveAuthenticationMethod method;
    private readonly CancellationTokenSource cancellation = new();
    private int retired;

    public SshAuthenticationAttempt(Host host, SshAuthenticationRole role, SshAuthenticationInteraction? interaction)
    {
        this.host = host; this.role = role; this.interaction = interaction;
        method = new KeyboardInteractiveAuthenticationMethod(host.Username);
        method.AuthenticationPrompt += Prompt;
    }

    public AuthenticationMethod Method => method;

    /// <summary>
    /// Each prompt is answered by position. answers[0] goes to Prompts[0], and so on.
    /// </summary>
    private void Prompt(object? sender, Renci.SshNet.Common.AuthenticationPromptEventArgs e)
    {
        // SSH.NET raises prompts on its own thread and reports a throw as a failed authentication.
        if (interaction is null) throw new InvalidOperationException("The server asked for sign-in prompts.");
        // OpenSSH's PAM ends sign-in with a request that has no prompts; it is answered without asking.
        if (e.Prompts.Count == 0) return;
        var challenge = new SshAuthenticationChallenge(
            new SshAuthenticationHost(host.Id, host.Name, host.Address, host.Port, host.Username, host.HostKeySha256 ?? "", role),
            e.Instruction, e.Prompts.Select(p => new SshAuthenticationPrompt(p.Id, p.Request, p.IsEchoed)).ToArray());
        var answers = interaction.RequestAsync(challenge, cancellation.Token).GetAwaiter().GetResult();
        // For example, two prompts with one answer throw here rather than leave a prompt
        // unanswered.
        if (answers is null || answers.Count != e.Prompts.Count)
            throw new InvalidOperationException("Answer every sign-in prompt.");
        for (var i = 0; i < answers.Count; i++) e.Prompts[i].Response = answers[i];
    }

    /// <summary>Cancels an open prompt; later calls do nothing. The method is not disposed: SSH.NET's prompt thread may still use it.</summary>
    public void Retire()
    {
        // Cancel before unsubscribing, so a prompt already waiting is released. The token source
        // is disposed last.
        if (Interlocked.Exchange(ref retired, 1) != 0) return;
        cancellation.Cancel();
        method.AuthenticationPrompt -= Prompt;
        cancellation.Dispose();
    }
}
