/*
 * Runs the device-access client and the vault handler against an in-process HttpMessageHandler
 * that serves the device-info, registration, device-lookup and vault endpoints. The handler checks
 * the caller's device before a vault request, registering the installation if needed, and stamps
 * the stored credential on the request. Storage keeps that credential and a flag recording that
 * devices were required. Tests flip the server's mode, subject and device state, and inject single
 * responses, to reach each status and error code.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dravonor.Core;

namespace Dravonor.Tests.Core;

/// <summary>
/// The device client accepts only https origins (DeviceAccessClient.Origin), so the device and vault
/// endpoints are served by an in-process message handler instead of a listener.
/// </summary>
public class DeviceAccessTests
{
    const string Issuer = "https://id.example";
    static readonly Uri Vault = new($"https://vault.example/api/workspaces/{Guid.NewGuid():D}/vault");

    sealed class Storage : IDeviceAccessStorage
    {
        /// <summary>
        /// Keys are whatever the client chooses. The tests find them by the
        /// "device-installation-v1-" and "device-required-v1-" prefixes.
        /// </summary>
        public readonly Dictionary<string, string> Values = [];
        public Task<string?> ReadAsync(string key, CancellationToken ct) => Task.FromResult(Values.GetValueOrDefault(key));
        public Task WriteAsync(string key, string value, CancellationToken ct) { Values[key] = value; return Task.CompletedTask; }
    }

    sealed class Server : HttpMessageHandler
    {
        /// <summary>
        /// Null makes the device-info endpoint answer 404, the case a server without device support
        /// presents.
        /// </summary>
        public DeviceEnrollmentMode? Mode = DeviceEnrollmentMode.Required;
        /// <summary>
        /// Subject copied into newly registered devices. The device-info answer always reports
        /// "alice", so changing this produces an identity mismatch.
        /// </summary>
        public string Subject = "alice";
        public readonly Dictionary<Guid, DeviceRegistration> Devices = [];
        public readonly Dictionary<Guid, string> Secrets = [];
        public readonly List<string> Paths = [];
        public readonly List<string?> VaultDeviceHeaders = [];
        /// <summary>
        /// A queued response returned once to the next request of any kind.
        /// </summary>
        public HttpResponseMessage? Next;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            Paths.Add(path);
            // Checked before authentication and cleared on use, so the injected answer hits
            // whichever request comes first.
            if (Next is { } next) { Next = null; return next; }
            // Only a Bearer header with a non-empty parameter is accepted; otherwise the answer is
            // 401.
            if (request.Headers.Authorization is not { Scheme: "Bearer", Parameter.Length: > 0 }) return new(HttpStatusCode.Unauthorized);
            // Single throws if the device header appears more than once.
            var header = request.Headers.TryGetValues(DeviceCredential.HeaderName, out var values) ? values.Single() : null;
            if (path == "/api/device-access")
                return Mode is { } mode ? Json(new DeviceAccessInfo(mode, Issuer, "alice")) : new(HttpStatusCode.NotFound);
            if (path == "/api/devices/register")
            {
                var body = await request.Content!.ReadFromJsonAsync<JsonElement>(ct);
                var id = body.GetProperty("id").GetGuid();
                Secrets[id] = body.GetProperty("secret").GetString()!;
                // Registration always starts Pending, owned by the current Subject.
                Devices[id] = new(id, body.GetProperty("name").GetString()!, Issuer, Subject, DeviceApprovalState.Pending, 1, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
                return Json(Devices[id]);
            }
            if (path.StartsWith("/api/devices/"))
            {
                var id = Guid.Parse(path["/api/devices/".Length..]);
                if (!Devices.TryGetValue(id, out var device)) return new(HttpStatusCode.NotFound);
                // The lookup succeeds only when the header is exactly the id in D format, a dot,
                // then the secret the device registered with.
                return header == $"{id:D}.{Secrets[id]}" ? Json(device) : Deny("device_identity_mismatch");
            }
            // Any other path is treated as the vault.
            VaultDeviceHeaders.Add(header);
            // state is null when the header is missing or unparseable, or names an unknown device.
            var state = DeviceCredential.TryParse(header, out var credential) && Devices.TryGetValue(credential!.Id, out var known) ? known.State : (DeviceApprovalState?)null;
            // Only Required mode denies. Enrollment and device-less servers serve the vault
            // regardless of state.
            if (Mode == DeviceEnrollmentMode.Required && state != DeviceApprovalState.Approved)
                return Deny(state == DeviceApprovalState.Revoked ? "device_revoked" : "device_pending");
            return Json(new { revision = 0, envelope = (object?)null });
        }

        /// <summary>
        /// Assumes exactly one device has been registered.
        /// </summary>
        public void Set(DeviceApprovalState state) { var id = Devices.Keys.Single(); Devices[id] = Devices[id] with { State = state }; }
        /// <summary>
        /// Web options serialise with camelCase property names.
        /// </summary>
        static HttpResponseMessage Json<T>(T value) => new(HttpStatusCode.OK) { Content = JsonContent.Create(value, options: JsonSerializerOptions.Web) };
        public static HttpResponseMessage Deny(string code, HttpStatusCode status = HttpStatusCode.Forbidden) => new(status) { Content = JsonContent.Create(new { code }) };
    }

    static HttpClient VaultClient(DeviceAccessClient access, Server server, List<DeviceClientStatus>? seen = null) =>
        new(new DeviceAwareVaultHandler(access, new HttpClient(server), seen is null ? null : seen.Add) { InnerHandler = server });

    static Task<HttpResponseMessage> GetVault(HttpClient client, string token = "token", string? deviceHeader = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, Vault);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (deviceHeader is not null) request.Headers.Add(DeviceCredential.HeaderName, deviceHeader);
        return client.SendAsync(request);
    }

    /// <summary>
    /// Returns the Code of the DeviceAccessException the action must throw.
    /// </summary>
    static async Task<string> Denied(Func<Task> action) => (await Assert.ThrowsAsync<DeviceAccessException>(action)).Code;

    [Fact]
    public async Task VaultRequestsRegisterTheInstallationAndPassOnceApprovalIsRefreshed()
    {
        var server = new Server();
        var storage = new Storage();
        var access = new DeviceAccessClient(storage, () => "Alice's laptop\n");
        var seen = new List<DeviceClientStatus>();
        using var vault = VaultClient(access, server, seen);

        // The first vault request registers the installation and is refused as pending by the
        // handler, before any vault request is sent.
        Assert.Equal("device_pending", await Denied(() => GetVault(vault)));
        var device = Assert.Single(server.Devices.Values);
        // The name callback's trailing newline is trimmed.
        Assert.Equal(("Alice's laptop", DeviceApprovalState.Pending), (device.Name, seen.Single().State));
        var stored = storage.Values.Single(p => p.Key.StartsWith("device-installation-v1-")).Value;
        Assert.Equal($"{device.Id:D}.{server.Secrets[device.Id]}", stored);
        Assert.Equal("true", storage.Values.Single(p => p.Key.StartsWith("device-required-v1-")).Value);

        server.Set(DeviceApprovalState.Approved);
        var (status, _) = await access.CheckAsync(new HttpClient(server), Vault, "token", refresh: true);
        Assert.Equal(DeviceApprovalState.Approved, status.State);
        // The caller's own device header is ignored: the server records only the stored
        // credential. That single entry also confirms the earlier denied request never reached the
        // vault.
        using (var response = await GetVault(vault, deviceHeader: $"{Guid.NewGuid():D}.{new string('0', 64)}"))
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal([stored], server.VaultDeviceHeaders);

        server.Set(DeviceApprovalState.Revoked);
        Assert.Equal("device_revoked", await Denied(() => GetVault(vault)));
        // A new client over the same storage reuses the stored installation, so the revoked device
        // is reported and nothing is registered again.
        var again = (await new DeviceAccessClient(storage).CheckAsync(new HttpClient(server), Vault, "token")).Status;
        Assert.Equal((device.Id, DeviceApprovalState.Revoked), (again.Id, again.State));
        Assert.Single(server.Devices);
    }

    [Fact]
    public async Task ChecksAreCachedPerTokenAndEnrollmentModeSendsThePendingDevice()
    {
        var server = new Server { Mode = DeviceEnrollmentMode.Enrollment };
        var access = new DeviceAccessClient(new Storage());
        using var vault = VaultClient(access, server);
        (await GetVault(vault)).Dispose();
        // The first request made the device checks plus the vault call.
        var afterFirst = server.Paths.Count;
        (await GetVault(vault)).Dispose();
        // The second vault request adds only its own path, so the check is cached for the same
        // token.
        Assert.Equal(afterFirst + 1, server.Paths.Count);
        Assert.All(server.VaultDeviceHeaders, h => Assert.NotNull(h));
        // Enrollment mode serves the vault with the pending device's header attached.
        Assert.Equal(DeviceApprovalState.Pending, server.Devices.Values.Single().State);

        await access.CheckAsync(new HttpClient(server), Vault, "other");
        // A different token is not cached: two more requests, the device info and the device
        // lookup.
        Assert.Equal(afterFirst + 1 + 2, server.Paths.Count);
    }

    [Fact]
    public async Task LegacyServersPassUntilDevicesWereRequiredAndServerDenialsBecomeDeviceErrors()
    {
        var server = new Server { Mode = null };
        var storage = new Storage();
        var access = new DeviceAccessClient(storage);
        using var vault = VaultClient(access, server);
        using (var response = await GetVault(vault)) Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Without device support, the vault is served with no device header.
        Assert.Equal([null], server.VaultDeviceHeaders);
        Assert.True((await access.CheckAsync(new HttpClient(server), Vault, "token")).Status.LegacyServer);

        server.Mode = DeviceEnrollmentMode.Required;
        // Once Required is seen, the client registers and storage records that devices are
        // required.
        Assert.Equal(DeviceApprovalState.Pending, (await access.CheckAsync(new HttpClient(server), Vault, "token", refresh: true)).Status.State);
        server.Mode = null;
        // After that, a server without the device endpoint is refused rather than treated as
        // lacking device support.
        Assert.Equal("device_protocol_unavailable", await Denied(() => access.CheckAsync(new HttpClient(server), Vault, "token", refresh: true)));

        server.Mode = DeviceEnrollmentMode.Required;
        server.Subject = "mallory";
        // The registered device's subject differs from the one the device info reports.
        Assert.Equal("device_identity_mismatch", await Denied(() => new DeviceAccessClient(new Storage()).CheckAsync(new HttpClient(server), Vault, "token")));
        server.Next = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
        // Each injected answer hits the device-info call. 429 maps to device_rate_limited, a 503
        // carrying a code passes that code through, and other errors stay HttpRequestException.
        Assert.Equal("device_rate_limited", await Denied(() => new DeviceAccessClient(new Storage()).CheckAsync(new HttpClient(server), Vault, "token")));
        server.Next = Server.Deny("device_storage_unavailable", HttpStatusCode.ServiceUnavailable);
        Assert.Equal("device_storage_unavailable", await Denied(() => new DeviceAccessClient(new Storage()).CheckAsync(new HttpClient(server), Vault, "token")));
        server.Next = Server.Deny("other", HttpStatusCode.InternalServerError);
        await Assert.ThrowsAsync<HttpRequestException>(() => new DeviceAccessClient(new Storage()).CheckAsync(new HttpClient(server), Vault, "token"));

        var corrupt = new Storage();
        // Every stored key gets a value that parses as neither a credential nor a flag.
        foreach (var key in storage.Values.Keys) corrupt.Values[key] = "yes";
        Assert.Equal("device_local_storage_unavailable", await Denied(() => new DeviceAccessClient(corrupt).CheckAsync(new HttpClient(server), Vault, "token")));
        // A vault request with no bearer token is refused by the handler with
        // device_identity_missing.
        Assert.Equal("device_identity_missing", await Denied(() => vault.GetAsync(Vault)));
        // Non-https vault addresses are rejected before any request.
        await Assert.ThrowsAsync<ArgumentException>(() => access.CheckAsync(new HttpClient(server), new Uri("http://vault.example/"), "token"));
    }
}
