// Stands in for the system browser and the app's registered callback scheme that Essentials'
// WebAuthenticator drives on a platform (plain net10.0 leaves it unimplemented). It opens the sign-in
// address and follows the provider's redirects until one reaches the callback address. It cannot fill
// a sign-in form: a provider that shows one ends the sign-in as if the user closed the browser.
using Microsoft.Maui.Authentication;

namespace Dravonor.Headless;

sealed class HostBrowser : IWebAuthenticator
{
    public Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions webAuthenticatorOptions) =>
        AuthenticateAsync(webAuthenticatorOptions, CancellationToken.None);

    public async Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions options, CancellationToken cancellationToken)
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
        var address = options.Url ?? throw new ArgumentException("No sign-in address.");
        for (var redirects = 0; redirects < 10; redirects++)
        {
            using var response = await http.GetAsync(address, cancellationToken);
            if (response.Headers.Location is not { } next) break;
            address = new Uri(address, next);
            if (options.CallbackUrl is { } callback && address.GetLeftPart(UriPartial.Path).StartsWith(callback.GetLeftPart(UriPartial.Path), StringComparison.OrdinalIgnoreCase))
                return new WebAuthenticatorResult(address, options.ResponseDecoder);
        }
        throw new TaskCanceledException("The sign-in page did not return to the app.");
    }
}
