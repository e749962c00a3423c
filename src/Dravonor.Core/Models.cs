/*
 * Immutable records for saved hosts, credentials and macros. Credential.Validate lets a credential
 * hold either a password or private-key material, never both, and caps the key and passphrase
 * lengths. Credential's ToString hides the secrets. Macro's Steps setter turns null into an empty
 * array, and IsSequence is derived from Steps.
 */
using System.Text.Json.Serialization;

namespace Dravonor.Core;

/// <summary>A saved connection. CredentialId is an optional link to stored credential material and
/// HostKeySha256 is this host's saved host key fingerprint.</summary>
public sealed record Host(
    Guid Id, string Name, string Address, int Port, string Username,
    ConnectionProtocol Protocol, Guid? GroupId, Guid? CredentialId, string? HostKeySha256 = null,
    Guid? JumpHostId = null);

public sealed record Credential(
    Guid Id,
    string Name,
    string? Password,
    CredentialKind Kind = CredentialKind.Password,
    string? PrivateKey = null,
    string? Passphrase = null)
{
    /// <summary>Private keys are limited to 128 Ki characters; the passphrase is limited to 16 Ki characters.</summary>
    public const int MaximumPrivateKeyCharacters = 131_072;
    public const int MaximumSecretCharacters = 16_384;

    public void Validate()
    {
        if (Id == Guid.Empty || string.IsNullOrWhiteSpace(Name))
            throw new ArgumentException("Credential ID and name are required.");
        // Enum.IsDefined rejects values cast from integers outside the enum, such as
        // (CredentialKind)99.
        if (!Enum.IsDefined(Kind)) throw new ArgumentException("Unsupported credential type.");
        if (Kind == CredentialKind.Password)
        {
            if (string.IsNullOrWhiteSpace(Password)) throw new ArgumentException("A password is required.");
            // IsNullOrEmpty means a key or passphrase of only spaces still counts as present and
            // is rejected.
            if (!string.IsNullOrEmpty(PrivateKey) || !string.IsNullOrEmpty(Passphrase))
                throw new ArgumentException("Password credentials cannot also contain private-key material.");
        }
        else
        {
            // Every defined kind other than Password is checked as private-key material.
            if (!string.IsNullOrEmpty(Password))
                throw new ArgumentException("Private-key credentials cannot also contain a password.");
            // Length counts UTF-16 characters, so a key of 131,073 characters fails and one of
            // exactly 131,072 passes.
            if (string.IsNullOrWhiteSpace(PrivateKey) || PrivateKey.Length > MaximumPrivateKeyCharacters)
                throw new ArgumentException("A private key of at most 131,072 characters is required.");
            // A null or empty passphrase is accepted, which allows unencrypted keys.
            if (Passphrase is not null && Passphrase.Length > MaximumSecretCharacters)
                throw new ArgumentException("The key passphrase exceeds 16,384 characters.");
        }
    }

    // Never disclose secret material through record display, logs, or diagnostics.
    public override string ToString() => $"Credential {{ Id = {Id}, Name = {Name}, Kind = {Kind}, Secret = [redacted] }}";
}

public sealed record Macro(Guid Id, string Name, string Command, bool Parameterized = false)
{
    /// <summary>
    /// The backing field lets the init accessor normalize its input.
    /// </summary>
    private MacroStep[] steps = Array.Empty<MacroStep>();
    public MacroStep[] Steps
    {
        get => steps;
        // Null becomes the shared empty array, so IsSequence can read Length without a null check.
        init => steps = value is null || value.Length == 0 ? Array.Empty<MacroStep>() : value;
    }

    /// <summary>
    /// IsSequence is computed from Steps, so it is kept out of serialized JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsSequence => Steps.Length > 0;
}
