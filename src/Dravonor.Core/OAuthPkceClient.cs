using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dravonor.Core;

/// <summary>
/// The identity provider a team signs in with. Scope holds the API scopes without openid; an empty
/// Audience means none is sent.
/// </summary>
public sealed record OidcConfiguration(string Authority, string ClientId, string Scope, string? Audience);

/// <summary>The provider metadata read from its discovery document.</summary>
public sealed record OidcDiscovery(string Issuer, Uri AuthorizationEndpoint, Uri TokenEndpoint);

/// <summary>A sign-in the provider refused, or a response that is malformed or insecure.</summary>
public sealed class OAuthProtocolException(string message) : Exception(message);

/// <summary>
/// The single-use data of one sign-in: the browser opens AuthorizationUri and the provider
/// redirects to Callback.
/// </summary>
public sealed class PendingAuthorization
{
    internal PendingAuthorization(Uri authorizationUri, Uri callback, string state,
        string codeVerifier, Uri tokenEndpoint, string clientId)
    {
        AuthorizationUri = authorizationUri;
        Callback = callback;
        State = state;
        CodeVerifier = codeVerifier;
        TokenEndpoint = tokenEndpoint;
        ClientId = clientId;
    }

    public Uri AuthorizationUri { get; }
    public Uri Callback { get; }
    internal string State { get; }
    internal string CodeVerifier { get; }
    internal Uri TokenEndpoint { get; }
    internal string ClientId { get; }
}

/// <summary>
/// OpenID Connect authorization code flow for a public client with PKCE (S256). Provider
/// rejections and bad or insecure responses raise OAuthProtocolException; network faults and
/// provider server errors stay HttpRequestException.
/// </summary>
public sealed class OAuthPkceClient(HttpClient http)
{
    /// <summary>
    /// Reads {Authority}/.well-known/openid-configuration. The issuer must be the authority (a
    /// trailing slash aside) and every endpoint HTTPS.
    /// </summary>
    public async Task<OidcDiscovery> DiscoverAsync(OidcConfiguration configuration, CancellationToken ct)
    {
        var authority = RequireHttps(configuration.Authority, "issuer");
        using var response = await http.GetAsync(
            new Uri(authority.AbsoluteUri.TrimEnd('/') + "/.well-known/openid-configuration"), ct);
        using var document = await ReadJsonAsync(response, ct);
        var root = document.RootElement;
        var issuer = Text(root, "issuer");
        if (issuer is null || issuer.TrimEnd('/') != configuration.Authority.Trim().TrimEnd('/'))
            throw new OAuthProtocolException("The identity provider reports a different issuer.");
        return new OidcDiscovery(issuer,
            RequireHttps(Text(root, "authorization_endpoint"), "authorization endpoint"),
            RequireHttps(Text(root, "token_endpoint"), "token endpoint"));
    }

    /// <summary>
    /// Creates a fresh state, nonce and PKCE verifier and the authorization request that carries
    /// them; the verifier itself leaves only with the code exchange.
    /// </summary>
    public PendingAuthorization BeginAuthorization(OidcConfiguration configuration, OidcDiscovery discovery, Uri redirectUri)
    {
        var state = RandomText();
        var verifier = RandomText();
        var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var scope = string.Join(' ', configuration.Scope.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Prepend("openid").Distinct(StringComparer.Ordinal));
        var parameters = new List<KeyValuePair<string, string>>
        {
            new("response_type", "code"),
            new("client_id", configuration.ClientId),
            new("redirect_uri", redirectUri.AbsoluteUri),
            new("scope", scope),
            new("state", state),
            new("nonce", RandomText()),
            new("code_challenge", challenge),
            new("code_challenge_method", "S256"),
        };
        if (!string.IsNullOrWhiteSpace(configuration.Audience))
            parameters.Add(new("audience", configuration.Audience));
        var endpoint = discovery.AuthorizationEndpoint.AbsoluteUri;
        var query = string.Join('&', parameters.Select(p =>
            Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        return new PendingAuthorization(
            new Uri(endpoint + (endpoint.Contains('?') ? "&" : "?") + query), redirectUri,
            state, verifier, discovery.TokenEndpoint, configuration.ClientId);
    }

    /// <summary>
    /// Checks the redirect the provider sent back and returns its query parameters. Strict also
    /// requires the scheme, host, port and path of pending.Callback.
    /// </summary>
    public static IDictionary<string, string> ValidateResponse(PendingAuthorization pending, Uri callback, bool strict)
    {
        if (strict && (!callback.IsAbsoluteUri
            || Uri.Compare(callback, pending.Callback, UriComponents.SchemeAndServer | UriComponents.Path,
                UriFormat.UriEscaped, StringComparison.Ordinal) != 0))
            throw new OAuthProtocolException("The sign-in response arrived at an unexpected address.");
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in callback.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = pair.IndexOf('=');
            values[Decode(split < 0 ? pair : pair[..split])] = split < 0 ? "" : Decode(pair[(split + 1)..]);
        }
        if (values.TryGetValue("error", out var error))
            throw new OAuthProtocolException(values.TryGetValue("error_description", out var description)
                ? $"Sign-in failed ({error}): {description}"
                : $"Sign-in failed ({error}).");
        if (!values.TryGetValue("state", out var state) || state != pending.State)
            throw new OAuthProtocolException("The sign-in response does not belong to this sign-in.");
        if (!values.TryGetValue("code", out var code) || code.Length == 0)
            throw new OAuthProtocolException("The sign-in response carries no authorization code.");
        return values;
    }

    /// <summary>
    /// Exchanges the callback's code with the PKCE verifier.
    /// </summary>
    public async Task<OAuthTokens> CompleteAsync(PendingAuthorization pending, Uri callback, CancellationToken ct)
    {
        var values = ValidateResponse(pending, callback, true);
        using var document = await PostAsync(pending.TokenEndpoint, ct,
            new("grant_type", "authorization_code"),
            new("code", values["code"]),
            new("redirect_uri", pending.Callback.AbsoluteUri),
            new("client_id", pending.ClientId),
            new("code_verifier", pending.CodeVerifier));
        return Tokens(document.RootElement, "");
    }

    /// <summary>
    /// Redeems a refresh token; a response without a new refresh token keeps the old one.
    /// </summary>
    public async Task<OAuthTokens> RefreshAsync(OidcConfiguration configuration, OidcDiscovery discovery,
        string refreshToken, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(refreshToken))
            throw new OAuthProtocolException("The session cannot be renewed. Sign in again.");
        using var document = await PostAsync(discovery.TokenEndpoint, ct,
            new("grant_type", "refresh_token"),
            new("refresh_token", refreshToken),
            new("client_id", configuration.ClientId));
        return Tokens(document.RootElement, refreshToken);
    }

    async Task<JsonDocument> PostAsync(Uri endpoint, CancellationToken ct, params KeyValuePair<string, string>[] form)
    {
        using var content = new FormUrlEncodedContent(form);
        using var response = await http.PostAsync(endpoint, content, ct);
        return await ReadJsonAsync(response, ct);
    }

    /// <summary>
    /// A 5xx is the provider's fault and stays HttpRequestException; any other non-2xx (a
    /// rejection, or a redirect, which is not followed) and any body that is not a JSON object is a
    /// protocol error.
    /// </summary>
    static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if ((int)response.StatusCode >= 500)
            response.EnsureSuccessStatusCode();
        JsonDocument? document = null;
        try
        {
            document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        }
        catch (JsonException)
        {
        }
        if (response.IsSuccessStatusCode && document?.RootElement.ValueKind == JsonValueKind.Object)
            return document;
        var error = document is null ? null : Text(document.RootElement, "error");
        var description = document is null ? null : Text(document.RootElement, "error_description");
        document?.Dispose();
        throw new OAuthProtocolException(response.IsSuccessStatusCode
            ? "The identity provider sent an unreadable response."
            : error is null
                ? $"The identity provider refused the request (HTTP {(int)response.StatusCode})."
                : $"The identity provider refused the request ({error}){(description is null ? "." : ": " + description)}");
    }

    /// <summary>
    /// A missing or zero expires_in gives a token with no known expiry.
    /// </summary>
    static OAuthTokens Tokens(JsonElement root, string previousRefreshToken)
    {
        var access = Text(root, "access_token");
        if (string.IsNullOrEmpty(access))
            throw new OAuthProtocolException("The identity provider sent no access token.");
        long seconds = 0;
        if (root.TryGetProperty("expires_in", out var expires)
            && !(expires.ValueKind == JsonValueKind.Number && expires.TryGetInt64(out seconds)))
            throw new OAuthProtocolException("The identity provider sent an unreadable token lifetime.");
        var refresh = Text(root, "refresh_token");
        return new OAuthTokens(access, string.IsNullOrEmpty(refresh) ? previousRefreshToken : refresh,
            seconds > 0 ? DateTimeOffset.UtcNow.AddSeconds(seconds) : DateTimeOffset.MaxValue);
    }

    static Uri RequireHttps(string? value, string what)
        => Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri
            : throw new OAuthProtocolException($"The {what} must be an absolute HTTPS URL.");

    static string? Text(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    static string Decode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));

    /// <summary>256 random bits, base64url: 43 characters, a valid PKCE verifier.</summary>
    static string RandomText() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
}
