/*
 * Checks the PKCE authorization flow. The request URI must carry the response type, the client id,
 * the scope with "openid" added, an S256 challenge and a state. ValidateResponse accepts a
 * callback only with the matching state, a code, no error, and exactly the registered callback
 * path.
 */
using Dravonor.Core;

namespace Dravonor.Tests.Core;

public class OAuthTests
{
    [Fact]
    public void TheAuthorizationRequestCarriesPkceAndOnlyItsOwnCallbackIsAccepted()
    {
        var discovery = new OidcDiscovery("https://id.example", new Uri("https://id.example/authorize"), new Uri("https://id.example/token"));
        var callback = new Uri("net.dravonor.manager://auth/callback");
        var pending = new OAuthPkceClient(new HttpClient()).BeginAuthorization(new OidcConfiguration("https://id.example", "dravonor-native", "offline_access", ""), discovery, callback);
        // The query is split into name/value pairs and unescaped, so each parameter can be
        // asserted on its own.
        var query = pending.AuthorizationUri.Query.TrimStart('?').Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));

        Assert.Equal(("code", "dravonor-native", "openid offline_access", "S256"), (query["response_type"], query["client_id"], query["scope"], query["code_challenge_method"]));
        Assert.False(query.ContainsKey("audience"));
        // An S256 challenge is the unpadded base64url form of a 32-byte SHA-256 digest, which is
        // always 43 characters.
        Assert.Equal(43, query["code_challenge"].Length);
        var state = query["state"];
        Assert.Equal("abc", OAuthPkceClient.ValidateResponse(pending, new Uri($"{callback}?code=abc&state={state}"), true)["code"]);

        // The refused callbacks are: the wrong state, an error reply, a missing code, and the same
        // scheme and host on a different path.
        foreach (var refused in new[] { $"{callback}?code=abc&state=other", $"{callback}?error=access_denied&state={state}", $"{callback}?state={state}",
                                        $"net.dravonor.manager://auth/other?code=abc&state={state}" })
            Assert.Throws<OAuthProtocolException>(() => OAuthPkceClient.ValidateResponse(pending, new Uri(refused), true));
    }
}
