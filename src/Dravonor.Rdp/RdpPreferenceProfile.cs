using System.Text.Json;

namespace Dravonor.Rdp;

/// <summary>
/// Persisted per-host RDP preferences.
/// </summary>
/// <param name="Display">Display mode index in the range 0..3.</param>
public sealed record RdpPreferenceProfile(
    int Display = 0,
    bool Clipboard = false,
    bool Audio = false)
{
    public static RdpPreferenceProfile Default { get; } = new();

    /// <summary>
    /// Stable storage key derived from a hash of the canonical server origin,
    /// vault and host identities.
    /// </summary>
    public static string Scope(Uri server, Guid vaultId, Guid hostId)
    {
        ArgumentNullException.ThrowIfNull(server);
        // Only a bare HTTPS origin is accepted; a path, query, fragment or user info would change
        // the key for the same server.
        if (!server.IsAbsoluteUri
            || server.Scheme != Uri.UriSchemeHttps
            || server.UserInfo.Length != 0
            || server.AbsolutePath != "/"
            || server.Query.Length != 0
            || server.Fragment.Length != 0
            || vaultId == Guid.Empty
            || hostId == Guid.Empty)
        {
            throw new ArgumentException(
                "RDP preferences require an HTTPS server origin, vault and host identity.");
        }
        // The origin is lowercased so host names differing only in case map to one key.
        var canonicalServer = server
            .GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped).ToLowerInvariant();
        // Newline separators and the fixed D format keep the three parts from running into each
        // other.
        var material =
            $"{canonicalServer}\n{vaultId:D}\n{hostId:D}";
        // The result is the v1 prefix plus 64 lowercase hex characters of the SHA-256 digest.
        return "rdp.host.v1." + Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// A Display value outside 0..3 throws here instead of being written out.
    /// </summary>
    public string Serialize()
        => Display is >= 0 and <= 3
            ? JsonSerializer.Serialize(new
            {
                version = 1,
                Display,
                Clipboard,
                Audio
            })
            : throw new ArgumentOutOfRangeException(nameof(Display));

    /// <summary>
    /// The inverse of <see cref="Serialize"/>; empty text, malformed JSON, another version or a
    /// Display outside 0..3 throws.
    /// </summary>
    public static RdpPreferenceProfile Parse(string json)
    {
        ArgumentException.ThrowIfNullOrEmpty(json);
        var stored = JsonSerializer.Deserialize<Stored>(json) ?? throw new JsonException("No RDP preferences.");
        if (stored.Version != 1)
            throw new NotSupportedException("Unsupported RDP preference version.");
        return stored.Display is >= 0 and <= 3
            ? new(stored.Display, stored.Clipboard, stored.Audio)
            : throw new ArgumentOutOfRangeException(nameof(json));
    }

    private sealed record Stored(
        [property: System.Text.Json.Serialization.JsonPropertyName("version")] int Version,
        int Display,
        bool Clipboard,
        bool Audio);
}
