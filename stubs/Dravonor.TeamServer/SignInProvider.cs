// Stand-in for the team's OpenID Connect identity provider: discovery, an authorization
// endpoint that signs in one fixed test user without a form, and a token endpoint for the
// authorization-code grant with PKCE S256 and the refresh-token grant. It knows one public client
// and its registered redirect URIs. Tokens are random opaque strings kept in memory; no id_token
// is issued, the app reads only the access and refresh tokens and expires_in.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;

namespace Dravonor.TeamServer;

public sealed class SignInProvider(string issuer, string clientId, string[] redirectUris, TimeSpan tokenLifetime)
{
    private sealed record Grant(string ClientId, string RedirectUri, string Challenge, string Scope, DateTimeOffset ExpiresAt);

    private readonly ConcurrentDictionary<string, Grant> codes = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> accessTokens = new();
    private readonly ConcurrentDictionary<string, string> refreshTokens = new();

    /// <summary>True for an unexpired access token this provider issued.</summary>
    public bool IsValid(string accessToken) =>
        accessTokens.TryGetValue(accessToken, out var expiresAt) && expiresAt > DateTimeOffset.UtcNow;

    public void Map(WebApplication app)
    {
        app.MapGet("/.well-known/openid-configuration", () => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = issuer,
            ["authorization_endpoint"] = issuer + "/authorize",
            ["token_endpoint"] = issuer + "/token",
            ["response_types_supported"] = new[] { "code" },
            ["grant_types_supported"] = new[] { "authorization_code", "refresh_token" },
            ["code_challenge_methods_supported"] = new[] { "S256" },
            ["scopes_supported"] = new[] { "openid", "offline_access" },
            ["subject_types_supported"] = new[] { "public" },
            ["token_endpoint_auth_methods_supported"] = new[] { "none" },
        }));
        app.MapGet("/authorize", Authorize);
        app.MapPost("/token", TokenAsync);
    }

    private IResult Authorize(HttpRequest request)
    {
        string? Get(string name) => request.Query[name].FirstOrDefault();
        var redirectUri = Get("redirect_uri");
        if (Get("client_id") != clientId) return Error("unauthorized_client");
        if (redirectUri is null || !redirectUris.Contains(redirectUri)) return Error("invalid_request", "redirect_uri is not registered");
        if (Get("response_type") != "code") return Error("unsupported_response_type");
        if (Get("code_challenge_method") != "S256") return Error("invalid_request", "code_challenge_method must be S256");
        var challenge = Get("code_challenge");
        var state = Get("state");
        if (challenge is not { Length: 43 } || string.IsNullOrEmpty(state)) return Error("invalid_request", "code_challenge and state are required");
        var scope = Get("scope") ?? "";
        if (!scope.Split(' ').Contains("openid")) return Error("invalid_scope", "scope must include openid");
        // The fixed test user "test-user" is signed in at once; the code is good for one exchange within 5 minutes.
        var code = NewToken();
        codes[code] = new Grant(clientId, redirectUri, challenge, scope, DateTimeOffset.UtcNow.AddMinutes(5));
        return Results.Redirect(QueryHelpers.AddQueryString(redirectUri,
            new Dictionary<string, string?> { ["code"] = code, ["state"] = state }));
    }

    private async Task<IResult> TokenAsync(HttpRequest request)
    {
        if (!request.HasFormContentType) return Error("invalid_request", "use application/x-www-form-urlencoded");
        var form = await request.ReadFormAsync();
        request.HttpContext.Response.Headers.CacheControl = "no-store";
        string Get(string name) => form[name].FirstOrDefault() ?? "";
        if (Get("client_id") != clientId) return Error("invalid_client");
        switch (Get("grant_type"))
        {
            case "authorization_code":
                // Removed before the grant's checks, so a code is used at most once even when the exchange fails.
                if (!codes.TryRemove(Get("code"), out var grant) || grant.ExpiresAt < DateTimeOffset.UtcNow ||
                    grant.ClientId != Get("client_id") || grant.RedirectUri != Get("redirect_uri"))
                    return Error("invalid_grant");
                var verifier = Get("code_verifier");
                if (verifier.Length is < 43 or > 128 ||
                    WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != grant.Challenge)
                    return Error("invalid_grant", "PKCE verification failed");
                return Issue(grant.Scope);
            case "refresh_token":
                // Refresh tokens rotate: each is good for one refresh and the reply carries the next.
                return refreshTokens.TryRemove(Get("refresh_token"), out var scope) ? Issue(scope) : Error("invalid_grant");
            default:
                return Error("unsupported_grant_type");
        }
    }

    private IResult Issue(string scope)
    {
        string access = NewToken(), refresh = NewToken();
        accessTokens[access] = DateTimeOffset.UtcNow + tokenLifetime;
        refreshTokens[refresh] = scope;
        return Results.Json(new Dictionary<string, object>
        {
            ["access_token"] = access,
            ["token_type"] = "Bearer",
            ["expires_in"] = (int)tokenLifetime.TotalSeconds,
            ["refresh_token"] = refresh,
            ["scope"] = scope,
        });
    }

    private static string NewToken() => WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    private static IResult Error(string error, string? description = null) => Results.Json(
        description is null ? new Dictionary<string, string> { ["error"] = error }
            : new Dictionary<string, string> { ["error"] = error, ["error_description"] = description },
        statusCode: 400);
}
