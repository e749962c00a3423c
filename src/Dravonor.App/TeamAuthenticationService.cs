/*
 * Runs an interactive authorization-code sign-in, keeps the resulting configuration and tokens in
 * secure storage, and hands out access tokens, refreshing them when the tokens report they need
 * it. SignInAsync builds a PKCE request, sends the user to the browser (a loopback listener on
 * Windows, WebAuthenticator elsewhere) and exchanges the callback for tokens. GetAccessTokenAsync
 * later reads that session back and refreshes it through the same client. All three public methods
 * share one static semaphore, so only one runs at a time, and a token read waits while a sign-in
 * is still open in the browser.
 */
using System.Text.Json;
using Dravonor.Core;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.Storage;

namespace Dravonor.App;

/// <summary>
/// Real OpenID Connect authorization-code flow with mandatory PKCE.
/// </summary>
public sealed class TeamAuthenticationService
{
    private const string SessionKey = "oauth-session-v1";
    /// <summary>
    /// Static, so one gate covers every instance; a count of 1 means calls run strictly one after
    /// another.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private sealed record StoredSession(OidcConfiguration Configuration, OAuthTokens Tokens);

    /// <summary>
    /// Redirects are not followed automatically; each call builds and disposes its own client,
    /// which gives up after 30 seconds.
    /// </summary>
    private static HttpClient CreateHttp() => new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    public async Task<string> SignInAsync(OidcConfiguration configuration, CancellationToken ct = default)
    {
        await Gate.WaitAsync(ct);
        try
        {
            using var http = CreateHttp();
            var oauth = new OAuthPkceClient(http);
            var discovery = await oauth.DiscoverAsync(configuration, ct);
            OAuthTokens tokens;
            if (OperatingSystem.IsWindows())
            {
                // Native Windows apps cannot use a custom URI scheme in MAUI's
                // WebAuthenticator. Use the registered loopback redirect on a
                // fixed port.
                await using var listener = new LoopbackAuthorization(8400);
                var pending = oauth.BeginAuthorization(configuration, discovery, listener.Callback);
                if (!await Launcher.Default.OpenAsync(pending.AuthorizationUri))
                {
                    throw new OAuthProtocolException("Unable to open the system browser.");
                }

                var callback = await listener.ReceiveAsync(pending, ct);
                tokens = await oauth.CompleteAsync(pending, callback, ct);
            }
            else
            {
                var pending = oauth.BeginAuthorization(
                    configuration, discovery,
                    new Uri("net.dravonor.manager://auth/callback"));
                // The decoder records the callback only after it passes validation against the
                // pending request, so an invalid redirect leaves Callback null.
                var decoder = new StrictCallbackDecoder(pending);
                await WebAuthenticator.Default.AuthenticateAsync(new WebAuthenticatorOptions
                {
                    Url = pending.AuthorizationUri,
                    CallbackUrl = pending.Callback,
                    PrefersEphemeralWebBrowserSession = true,
                    ResponseDecoder = decoder
                }, ct);
                // If the decoder never stored a callback, sign-in fails here instead of exchanging
                // an absent response.
                tokens = await oauth.CompleteAsync(
                    pending, decoder.Callback ??
                    throw new OAuthProtocolException("No callback received."), ct);
            }

            // Tokens are persisted before the access token is returned, so a later
            // GetAccessTokenAsync sees this session.
            await SaveAsync(new StoredSession(configuration, tokens));
            return tokens.AccessToken;
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        await Gate.WaitAsync(ct);
        try
        {
            var raw = await SecureStorage.Default.GetAsync(SessionKey);
            // With no stored session, fall back to a bare access token under the "token" key,
            // which may also be null.
            if (raw is null) return await SecureStorage.Default.GetAsync("token");
            var session = JsonSerializer.Deserialize<StoredSession>(raw)
                ?? throw new OAuthProtocolException("Sign in again.");
            if (!session.Tokens.RequiresRefresh(DateTimeOffset.UtcNow))
            {
                return session.Tokens.AccessToken;
            }

            using var http = CreateHttp();
            var oauth = new OAuthPkceClient(http);
            var discovery = await oauth.DiscoverAsync(session.Configuration, ct);
            try
            {
                var renewed = await oauth.RefreshAsync(
                    session.Configuration, discovery,
                    session.Tokens.RefreshToken ?? "", ct);
                await SaveAsync(session with { Tokens = renewed });
                return renewed.AccessToken;
            }
            catch (OAuthProtocolException)
            {
                // Only protocol failures wipe both keys and force a new sign-in; other exceptions,
                // such as a timeout, leave the stored session for the next attempt.
                SecureStorage.Default.Remove(SessionKey);
                SecureStorage.Default.Remove("token");
                throw;
            }
        }
        finally { Gate.Release(); }
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        await Gate.WaitAsync(ct);
        try
        {
            SecureStorage.Default.Remove(SessionKey);
            SecureStorage.Default.Remove("token");
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Writes the full session as JSON, plus the access token alone under "token", the key
    /// GetAccessTokenAsync falls back to.
    /// </summary>
    private static async Task SaveAsync(StoredSession session)
    {
        await SecureStorage.Default.SetAsync(SessionKey, JsonSerializer.Serialize(session));
        await SecureStorage.Default.SetAsync("token", session.Tokens.AccessToken);
    }

    private sealed class StrictCallbackDecoder(PendingAuthorization pending) : IWebAuthenticatorResponseDecoder
    {
        public Uri? Callback { get; private set; }

        public IDictionary<string, string> DecodeResponse(Uri uri)
        {
            var values = OAuthPkceClient.ValidateResponse(pending, uri, true);
            Callback = uri;
            return values;
        }
    }
}
