/*
 * Holds OAuth tokens and decides when they need refreshing.
 */
namespace Dravonor.Core;

/// <summary>In-memory OAuth credentials.</summary>
public sealed record OAuthTokens(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt)
{
    public bool RequiresRefresh(DateTimeOffset now, string? rejectedAccessToken = null)
    {
        // A refresh is due when the server rejected this exact access token or it expires within
        // 60 seconds of now.
        return AccessToken == rejectedAccessToken || ExpiresAt <= now.AddSeconds(60);
    }
}
