/*
 * Hands an authentication challenge to an application callback: the challenge bundles host
 * identity, instruction text and prompts, and the wrapped delegate returns the answers. Each
 * record's ToString returns a fixed placeholder, so logging never prints host details or prompt
 * text.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Dravonor.Ssh;

/// <summary>Redacted identity for one authentication challenge.</summary>
public sealed record SshAuthenticationHost(Guid Id, string Name, string Address, int Port, string Username, string HostKeySha256, SshAuthenticationRole Role)
{
    /// <summary>
    /// Replaces the record-generated ToString, which would list every property, including address,
    /// username and host key fingerprint.
    /// </summary>
    public override string ToString() => "SSH authentication host [redacted]";
}

/// <summary>One ephemeral server prompt.</summary>
public sealed record SshAuthenticationPrompt(int Id, string Label, bool Echo)
{
    public override string ToString() => "SSH authentication prompt [redacted]";
}

/// <summary>Redacted authentication request.</summary>
public sealed record SshAuthenticationChallenge(SshAuthenticationHost Host, string Instruction, IReadOnlyList<SshAuthenticationPrompt> Prompts)
{
    public override string ToString() => "SSH authentication challenge [redacted]";
}

/// <summary>Application-supplied challenge handler; returned values are transient secrets.</summary>
public sealed class SshAuthenticationInteraction(Func<SshAuthenticationChallenge, CancellationToken, Task<IReadOnlyList<string>>> requestAsync)
{
    /// <summary>
    /// Throws on a null delegate at construction, so callers can invoke it without a null check.
    /// </summary>
    internal Func<SshAuthenticationChallenge, CancellationToken, Task<IReadOnlyList<string>>> RequestAsync { get; } = requestAsync ?? throw new ArgumentNullException(nameof(requestAsync));
}
