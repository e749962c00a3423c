using Dravonor.Core;
using Renci.SshNet;

namespace Dravonor.Ssh;

/// <summary>Creates SSH clients that trust only the host's pinned host-key fingerprint.</summary>
internal static partial class SshConnection
{
    public static SshClient Create(Host host, Credential? credential)
    {
        Check(host, credential, null);
        return Build(host, credential, null, SshAuthenticationRole.Target, null);
    }

    /// <summary>Opens an authenticated client, directly or through a single jump host.</summary>
    public static async Task<SshClient> ConnectAsync(Host host, Credential? credential, CancellationToken ct,
        SshJumpRoute? jump = null, SshAuthenticationInteraction? interaction = null,
        SshAuthenticationRole role = SshAuthenticationRole.Target)
    {
        Check(host, credential, interaction);
        jump?.Validate(host);
        SshLocalTunnel? bridge = null;
        SshClient? client = null;
        try
        {
            // The jump host forwards a local port to the target's address; the target key is still
            // pinned over that bridge.
            if (jump is not null)
                bridge = await SshLocalTunnel.StartAuthenticatedAsync(jump.Host, jump.Credential, host.Address,
                    host.Port, 0, ct, null, interaction, SshAuthenticationRole.JumpHost).ConfigureAwait(false);
            client = Build(host, credential, interaction, role, bridge);
            // From here the client owns the bridge.
            bridge = null;
            // The connect does not watch the token while a sign-in prompt is open, so it retires the prompt.
            using var prompt = ct.Register(() => (client as OwnedSshClient)?.Authentication?.Retire());
            await client.ConnectAsync(ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            return client;
        }
        catch
        {
            client?.Dispose();
            if (bridge is not null) await bridge.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>The jump bridge's completion for a routed client, else null.</summary>
    public static Task? RouteCompletion(SshClient client) => (client as OwnedSshClient)?.Bridge?.Completion;

    internal static void Check(Host host, Credential? credential, SshAuthenticationInteraction? interaction)
    {
        ArgumentNullException.ThrowIfNull(host);
        // A host without a well-formed pin is refused here, so no connection is opened until its
        // fingerprint has been recorded.
        if (host.Protocol != ConnectionProtocol.Ssh || !SshHostKey.IsValidPin(host.HostKeySha256))
        {
            throw new ArgumentException("SSH requires a verified OpenSSH SHA256 host-key fingerprint.");
        }
        // Only server prompts may stand in for a saved credential.
        if (credential is null && interaction is null) throw new ArgumentNullException(nameof(credential));
        // The credential must match the host's recorded credential id, so a password is only sent
        // to the host it belongs to.
        if (host.CredentialId != credential?.Id)
        {
            throw new ArgumentException("The credential does not belong to the selected host.");
        }
    }

    internal static void Pin(BaseClient client, Host host)
    {
        client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(15);
        client.KeepAliveInterval = TimeSpan.FromSeconds(20);
        // Trust is an exact ordinal match against the stored pin; any other key ends the
        // connection before authentication.
        client.HostKeyReceived += (_, args) => args.CanTrust = string.Equals(
            SshHostKey.Fingerprint(args.HostKey),
            host.HostKeySha256,
            StringComparison.Ordinal);
    }

    private static OwnedSshClient Build(Host host, Credential? credential,
        SshAuthenticationInteraction? interaction, SshAuthenticationRole role, SshLocalTunnel? bridge)
    {
        PrivateKeyFile? key = null;
        AuthenticationMethod? primary = null;
        SshAuthenticationAttempt? attempt = null;
        try
        {
            if (credential?.Kind == CredentialKind.PrivateKey)
                primary = new PrivateKeyAuthenticationMethod(host.Username, key = SshCredential.OpenPrivateKey(credential));
            else if (credential is not null)
                primary = new PasswordAuthenticationMethod(host.Username, credential.Password);
            // The saved password or key goes first; prompts answer what the server asks after it.
            if (interaction is not null) attempt = new(host, role, interaction);
            var methods = new[] { primary, attempt?.Method }.OfType<AuthenticationMethod>().ToArray();
            var client = new OwnedSshClient(new Renci.SshNet.ConnectionInfo(
                bridge is null ? host.Address : "127.0.0.1", bridge?.BoundPort ?? host.Port, host.Username, methods),
                key, bridge, attempt, primary);
            Pin(client, host);
            return client;
        }
        catch { attempt?.Retire(); primary?.Dispose(); key?.Dispose(); throw; }
    }
}

/// <summary>Opens connected SFTP clients with the same pin, credential and route rules.</summary>
internal static class SftpClientFactory
{
    public static SftpClient Create(Host host, Credential? credential, SshJumpRoute? jump,
        SshAuthenticationInteraction? interaction)
    {
        SshConnection.Check(host, credential, interaction);
        jump?.Validate(host);
        var bridge = jump is null ? null : SshLocalTunnel.StartAuthenticatedAsync(jump.Host, jump.Credential,
            host.Address, host.Port, 0, default, null, interaction, SshAuthenticationRole.JumpHost).GetAwaiter().GetResult();
        PrivateKeyFile? key = null;
        OwnedSftpClient? client = null;
        try
        {
            var address = bridge is null ? host.Address : "127.0.0.1";
            var port = bridge?.BoundPort ?? host.Port;
            if (credential?.Kind == CredentialKind.PrivateKey) key = SshCredential.OpenPrivateKey(credential);
            client = interaction is not null
                ? OwnedSftpClient.CreateInteractive(address, port, host, credential, key, bridge, interaction)
                : key is not null
                    ? new OwnedSftpClient(address, port, host.Username, key, bridge)
                    : new OwnedSftpClient(address, port, host.Username, credential!.Password!, bridge);
            SshConnection.Pin(client, host);
            client.Connect();
            return client;
        }
        catch
        {
            if (client is not null) client.Dispose();
            else { key?.Dispose(); bridge?.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
            throw;
        }
    }
}

/// <summary>A shell or tunnel client whose disposal also releases its authenticator, key and bridge.</summary>
internal sealed class OwnedSshClient(Renci.SshNet.ConnectionInfo connection, PrivateKeyFile? key,
    SshLocalTunnel? bridge, SshAuthenticationAttempt? attempt, AuthenticationMethod? primary)
    : SshClient(connection), IOwnedAuthentication
{
    private int disposalStarted;
    public SshAuthenticationAttempt? Authentication => attempt;
    public SshLocalTunnel? Bridge => bridge;

    protected override void Dispose(bool disposing)
    {
        if (disposing && Interlocked.Exchange(ref disposalStarted, 1) != 0) return;
        if (disposing) attempt?.Retire();
        base.Dispose(disposing);
        if (!disposing) return;
        // The connection info does not own its methods; the bridge closes after the session over it.
        primary?.Dispose();
        key?.Dispose();
        bridge?.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
