/*
 * Holds device enrollment records and the credential sent in a request header. A credential pairs
 * a random Guid with a 64-character lowercase hex secret. ToHeaderValue writes it as "id.secret",
 * and TryParse accepts only that exact form, so its output parses back to an equal credential.
 * DeviceAccessException carries a code and, when built from the code alone, maps it to a fixed
 * message.
 */
using System.Security.Cryptography;

namespace Dravonor.Core;

public sealed record DeviceRegistration(
    Guid Id, string Name, string Issuer, string Subject,
    DeviceApprovalState State, long Revision,
    DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt)
{
    public DateTimeOffset? ApprovedAt { get; init; }
    public string? ApprovedBy { get; init; }
    public DateTimeOffset? RevokedAt { get; init; }
    public string? RevokedBy { get; init; }
}

/// <summary>Opaque device secret.</summary>
public sealed record DeviceCredential(Guid Id, string Secret)
{
    public const string HeaderName = "X-DRAVONOR-Device";
    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters, which is exactly the shape IsValidSecret
    /// requires.
    /// </summary>
    public static DeviceCredential Create() => new(Guid.NewGuid(), Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
    public static bool IsValidSecret(string? secret) => secret is { Length: 64 } && secret.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Refuses an empty Id or a malformed Secret rather than emitting a header that TryParse would
    /// reject.
    /// </summary>
    public string ToHeaderValue() => Id == Guid.Empty || !IsValidSecret(Secret)
        ? throw new ArgumentException("Invalid device credential.")
        : $"{Id:D}.{Secret}";
    public static bool TryParse(string? header, out DeviceCredential? credential)
    {
        credential = null;
        // 101 characters are a 36-character "D" Guid, the dot and the 64-character secret. The
        // Guid is formatted back and compared because TryParseExact also accepts uppercase hex,
        // while "D" formatting is lowercase. Any uppercase Guid is therefore rejected.
        if (header is not { Length: 101 } || header[36] != '.'
            || !Guid.TryParseExact(header[..36], "D", out var id) || id == Guid.Empty || id.ToString("D") != header[..36]
            || !IsValidSecret(header[37..]))
            return false;
        credential = new DeviceCredential(id, header[37..]);
        return true;
    }
    /// <summary>
    /// Replaces the generated record ToString, which would otherwise print Secret.
    /// </summary>
    public override string ToString() => "DeviceCredential { secret redacted }";
}

public sealed record DeviceClientStatus(DeviceEnrollmentMode Mode, Guid? Id, DeviceApprovalState? State, bool LegacyServer = false);

/// <summary>Failure whose message remains safe to display.</summary>
public sealed class DeviceAccessException(string code, string message) : Exception(message)
{
    public DeviceAccessException(string code) : this(code, MessageFor(code)) { }

    public string Code { get; } = code;

    /// <summary>
    /// Any unrecognised code falls through to the generic verification message.
    /// </summary>
    private static string MessageFor(string code) => code switch
    {
        "device_rate_limited" => "Device or vault requests are temporarily rate limited. Wait before refreshing device approval or retrying online access.",
        "device_pending" => "This installation is awaiting administrator approval. Use Refresh device approval after an administrator approves it.",
        "device_revoked" => "This installation was revoked. Ask an administrator to review device access.",
        "device_protocol_unavailable" => "This server previously required device approval but no longer provides its status endpoint. Online access is blocked.",
        "device_local_storage_unavailable" => "Device approval credentials could not be read or saved securely. Online access is blocked.",
        "device_storage_unavailable" => "Server device approval storage is unavailable. Online access is blocked; retry later.",
        _ => "Device access could not be verified. Refresh device approval or ask an administrator to review this installation."
    };
}
