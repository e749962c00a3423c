using Dravonor.Core;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Dravonor.Ssh;

/// <summary>Discovers SSH host-key material explicitly for first-use pinning.</summary>
public static class SshHostKey
{
    /// <summary>Computes a base64 SHA-256 host-key fingerprint.</summary>
    public static string Fingerprint(ReadOnlySpan<byte> publicKey) =>
        "SHA256:" + Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(publicKey)).TrimEnd('=');

    /// <summary>Connects without authentication and returns the host key when receipt succeeds.</summary>
    public static async Task<string> DiscoverAsync(Host host, CancellationToken ct = default)
    {
        string? fingerprint = null;
        if (host.Protocol != ConnectionProtocol.Ssh)
        {
            throw new ArgumentException("Select an SSH host.");
        }
        using var client = new SshClient(host.Address, host.Port, host.Username, "");
        client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(15);
        client.HostKeyReceived += (_, args) =>
        {
            // The handler fires during key exchange, before any credential is offered, so the
            // empty password is never sent.
            fingerprint = Fingerprint(args.HostKey);
            // Reject the key once captured so the connection ends before authentication.
            args.CanTrust = false;
        };
        try
        {
            await client.ConnectAsync(ct).ConfigureAwait(false);
        }
        catch (SshConnectionException) when (fingerprint is not null)
        {
            // Expected once the captured host key has been rejected.
        }
        // A cancelled connect may still have captured a key, so cancellation is checked before
        // returning it.
        ct.ThrowIfCancellationRequested();
        return fingerprint ?? throw new InvalidOperationException("The server did not offer an SSH host key.");
    }

    /// <summary>Validates a stored OpenSSH SHA-256 host-key fingerprint.</summary>
    public static bool IsValidPin(string pin)
    {
        // Fifty characters is the seven-character prefix plus 43 base64 characters, which is 32
        // bytes with the single padding character trimmed.
        if (pin is null || !pin.StartsWith("SHA256:", StringComparison.Ordinal) || pin.Length != 50) { return false; }
        // The trimmed padding character is restored so the decoder accepts the string.
        try { return Convert.FromBase64String(pin[7..] + '=').Length == 32; }
        catch (FormatException) { return false; }
    }
}
