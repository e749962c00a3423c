// Stand-in for the team's server host: one HTTPS process on 127.0.0.1 serving the vault API the
// app syncs with (VaultServer.cs) and the OpenID Connect provider it signs in with (SignInProvider.cs).
// Settings come from the command line (--port 8443) or DRAVONOR_TEAMSERVER_* environment variables:
// PORT (default 8443), CERT and KEY (PEM files, required). The issuer is https://127.0.0.1:PORT, the
// client dravonor-native with the app's two redirect URIs, and tokens last an hour.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Dravonor.TeamServer;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("DRAVONOR_TEAMSERVER_").AddCommandLine(args);
var config = builder.Configuration;
int port = config.GetValue("Port", 8443);
string cert = config["Cert"] ?? throw new ArgumentException("Set --cert to the server certificate (PEM).");
string key = config["Key"] ?? throw new ArgumentException("Set --key to the certificate's private key (PEM).");
// Kestrel listens on the loopback address only; the certificate is trusted through the machine's
// own certificate store (stubs/start-team-server.sh), never by turning validation off.
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port,
    listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(cert, key))));

var provider = new SignInProvider($"https://127.0.0.1:{port}", "dravonor-native",
    ["net.dravonor.manager://auth/callback", "http://127.0.0.1:8400/callback"], TimeSpan.FromHours(1));
var app = builder.Build();
provider.Map(app);
new VaultServer(provider).Map(app);
app.Run();
