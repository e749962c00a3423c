/*
 * Collects OIDC settings from the user, prefilled with the last ones that signed in successfully,
 * runs a sign-in with them and returns the access token, or null when the page gives back no
 * values.
 */
using Dravonor.Core;

namespace Dravonor.App;

public static class TeamLoginPage
{
    public static async Task<string?> ShowAsync(
        Microsoft.Maui.Controls.INavigation navigation,
        CancellationToken ct = default)
    {
        var page = new InputPage("Sign in to your team",
        [
            new InputField("HTTPS identity-provider issuer",
                Preferences.Default.Get("oauth-authority", "https://")),
            new InputField("Public OAuth client ID",
                Preferences.Default.Get("oauth-client-id", "dravonor-native")),
            new InputField("API scopes (without openid)",
                Preferences.Default.Get("oauth-scope", "offline_access")),
            new InputField("Audience (optional, provider-specific)",
                Preferences.Default.Get("oauth-audience", "")),
        ]);
        var value = await page.ShowAsync(navigation);
        if (value is null) return null;
        // Fields are read by index, so their order must match the list above: issuer, client ID,
        // scope, audience.
        var config = new OidcConfiguration(value[0].Trim(), value[1].Trim(),
            value[2].Trim(), value[3].Trim());
        var token = await new TeamAuthenticationService().SignInAsync(config, ct);
        // Settings are saved only after SignInAsync returns; if it throws, the previous values
        // stay as the next defaults.
        Preferences.Default.Set("oauth-authority", config.Authority);
        Preferences.Default.Set("oauth-client-id", config.ClientId);
        Preferences.Default.Set("oauth-scope", config.Scope);
        Preferences.Default.Set("oauth-audience", config.Audience ?? "");
        return token;
    }
}
