/*
 * Decides, per HTTPS origin and bearer token, whether this installation must present a device
 * credential to a vault server, and attaches that credential to outgoing vault requests.
 * CheckAsync reads the server's device-access mode, loads or creates a per-server credential in
 * local storage, looks up or registers the device, and caches the resulting status. A semaphore
 * lets only one check run at a time, so cache and storage updates cannot interleave. Once an
 * origin is seen in Required mode, a stored flag keeps it required, and a later 404 is refused
 * instead of being treated as Disabled. DeviceAwareVaultHandler runs the check before each
 * request, enforces approval, adds the device header and turns device denials into
 * DeviceAccessException.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Text.Json;

namespace Dravonor.Core;
public sealed class DeviceAccessClient
{
    /// <summary>
    /// Session keys are hash(origin):hash(token) and map to the last status and credential.
    /// requiredOrigins holds hashed origins known to require enrollment, alongside the flag kept in
    /// storage.
    /// </summary>
    readonly SemaphoreSlim gate=new(1,1); readonly Dictionary<string,(DeviceClientStatus Status,DeviceCredential? Credential)> sessions=[]; readonly HashSet<string> requiredOrigins=[]; IDeviceAccessStorage storage; Func<string> label;
    public DeviceAccessClient(IDeviceAccessStorage storage,Func<string>? installationLabel=null){this.storage=storage;this.label=installationLabel!;}
    /// <summary>
    /// With refresh set, the cached entry for this origin and token is dropped and the server is
    /// queried again.
    /// </summary>
    public async Task<(DeviceClientStatus Status,DeviceCredential? Credential)> CheckAsync(HttpClient transport,Uri endpoint,string token,CancellationToken ct=default,bool refresh=false)
    {
        // Origin throws for a non-HTTPS endpoint or one with user info before the gate is taken.
        var origin=Origin(endpoint); await gate.WaitAsync(ct);
        try
        {
            // Origin and token appear in cache keys only as SHA-256 hex.
            var originKey=Hash(origin);var sessionKey=originKey+":"+Hash(token);if(refresh)sessions.Remove(sessionKey);if(!refresh&&sessions.TryGetValue(sessionKey,out var cached))return cached;
            // The cache is capped at 16 entries by clearing it entirely rather than evicting
            // single entries.
            if(sessions.Count>=16)sessions.Clear();
            // The stored flag is either absent or "true", and any other value counts as unusable
            // storage. When the origin is required, cached entries for its other tokens that were
            // recorded under a different mode are evicted.
            var requiredKey="device-required-v1-"+originKey;var requiredText=await ReadAsync(requiredKey,ct);if(requiredText is not null and not "true")throw new DeviceAccessException("device_local_storage_unavailable");bool required=requiredText=="true"||requiredOrigins.Contains(originKey);if(required){requiredOrigins.Add(originKey);foreach(var id in sessions.Where(e=>e.Key.StartsWith(originKey+":",StringComparison.Ordinal)&&e.Value.Status.Mode!=DeviceEnrollmentMode.Required).Select(e=>e.Key).ToArray())sessions.Remove(id);}
            using(var infoRequest=Request(HttpMethod.Get,origin+"/api/device-access",token))using(var infoResponse=await transport.SendAsync(infoRequest,ct))
            {
                if(infoResponse.StatusCode==System.Net.HttpStatusCode.NotFound)
                {
                    // A 404 means the server has no device protocol. That is accepted only while
                    // the origin has never been seen as required; the resulting Disabled status is
                    // marked with true.
                    if(required)throw new DeviceAccessException("device_protocol_unavailable");
                    return sessions[sessionKey]=(new DeviceClientStatus(DeviceEnrollmentMode.Disabled,null,null,true),null);
                }
                // Denials are checked first, so a device_ code in a 400, 403, 409, 429 or 503 body
                // surfaces as DeviceAccessException instead of the generic HTTP error.
                await ThrowIfDeniedAsync(infoResponse,ct);infoResponse.EnsureSuccessStatusCode();
                DeviceAccessInfo info=await infoResponse.Content.ReadFromJsonAsync<DeviceAccessInfo>(ct)??throw new DeviceAccessException("device_invalid_response");
                // The mode must be a defined enum value, and issuer and subject must be non-blank
                // and at most 2048 characters.
                if(!Enum.IsDefined(info.Mode)||string.IsNullOrWhiteSpace(info.Issuer)||string.IsNullOrWhiteSpace(info.Subject)||info.Issuer.Length>2048||info.Subject.Length>2048)throw new DeviceAccessException("device_invalid_response");
                // Required mode evicts every cached entry for this origin and writes the flag, so
                // later checks read it back from storage.
                if(info.Mode==DeviceEnrollmentMode.Required){requiredOrigins.Add(originKey);foreach(var id in sessions.Keys.Where(key=>key.StartsWith(originKey+":",StringComparison.Ordinal)).ToArray())sessions.Remove(id);await WriteAsync(requiredKey,"true",ct);}
                if(info.Mode==DeviceEnrollmentMode.Disabled)return sessions[sessionKey]=(new DeviceClientStatus(info.Mode,null,null,false),null);
                // The credential is scoped to the hash of the JSON array [origin, issuer,
                // subject], so the same origin with a different subject gets a separate stored
                // credential.
                var scopeJson=JsonSerializer.Serialize(new[]{origin,info.Issuer,info.Subject});
                var scope="device-installation-v1-"+Hash(scopeJson);
                var current=await ReadAsync(scope,ct);DeviceCredential credential;
                // On first use a credential is created and stored. A stored value that fails to
                // parse is reported as a storage failure and is not replaced.
                if(current is null){credential=DeviceCredential.Create();await WriteAsync(scope,credential.ToHeaderValue(),ct);}
                else if(!DeviceCredential.TryParse(current,out var parsed)||parsed is null)throw new DeviceAccessException("device_local_storage_unavailable");else credential=parsed;
                ct.ThrowIfCancellationRequested();
                // The lookup sends the credential header, and a 404 means this device id is not
                // registered yet, which triggers registration with the id, secret and sanitized
                // label.
                using(var statusRequest=Request(HttpMethod.Get,origin+$"/api/devices/{credential.Id:D}",token,credential))
                using(var statusResponse=await transport.SendAsync(statusRequest,ct))
                {
                DeviceRegistration registration;
                if(statusResponse.StatusCode==System.Net.HttpStatusCode.NotFound)
                {
                    using(var register=Request(HttpMethod.Post,origin+"/api/devices/register",token))
                    {
                        register.Content=JsonContent.Create(new DeviceRegistrationRequest(credential.Id,credential.Secret,InstallationLabel()));
                        using var response=await transport.SendAsync(register,ct);await ThrowIfDeniedAsync(response,ct);response.EnsureSuccessStatusCode();
                        registration=await response.Content.ReadFromJsonAsync<DeviceRegistration>(ct)??throw new DeviceAccessException("device_invalid_response");
                    }
                }
                else
                {
                    await ThrowIfDeniedAsync(statusResponse,ct);statusResponse.EnsureSuccessStatusCode();
                    registration=await statusResponse.Content.ReadFromJsonAsync<DeviceRegistration>(ct)??throw new DeviceAccessException("device_invalid_response");
                }
                // The server's registration must echo the same device id, issuer and subject and a
                // defined state, or the result is rejected.
                if(registration.Id!=credential.Id||registration.Issuer!=info.Issuer||registration.Subject!=info.Subject||!Enum.IsDefined(registration.State))throw new DeviceAccessException("device_identity_mismatch");
                var status=new DeviceClientStatus(info.Mode,credential.Id,registration.State,false);return sessions[sessionKey]=(status,credential);
                }
            }
        }
        finally{gate.Release();}
    }
    /// <summary>
    /// Only Required mode gates access: Approved passes, Revoked throws device_revoked, and any
    /// other state, including null, throws device_pending.
    /// </summary>
    public static void RequireOnlineAccess(DeviceClientStatus status)
    {
        if(status.Mode!=DeviceEnrollmentMode.Required)return;
        if(status.State!=DeviceApprovalState.Approved)throw new DeviceAccessException(status.State==DeviceApprovalState.Revoked?"device_revoked":"device_pending");
    }
    public static async Task ThrowIfDeniedAsync(HttpResponseMessage response,CancellationToken ct)
    {
        // Successful responses and any status other than 400, 403, 409, 429 and 503 return without
        // reading the body.
        if(response.IsSuccessStatusCode||response.StatusCode!=System.Net.HttpStatusCode.BadRequest&&response.StatusCode!=System.Net.HttpStatusCode.Forbidden&&response.StatusCode!=System.Net.HttpStatusCode.Conflict&&response.StatusCode!=System.Net.HttpStatusCode.TooManyRequests&&response.StatusCode!=System.Net.HttpStatusCode.ServiceUnavailable)return;
        try
        {
            var denied=await response.Content.ReadFromJsonAsync<DeviceAccessDenied>(ct);
            // Only codes beginning with "device_" are raised. JSON and content-type errors are
            // swallowed, so the response is left for the caller's own handling.
            if(denied?.Code?.StartsWith("device_",StringComparison.Ordinal)==true)throw new DeviceAccessException(denied.Code);
        }catch(JsonException){}catch(NotSupportedException){}
        // A 429 without a device code still becomes device_rate_limited.
        if(response.StatusCode==System.Net.HttpStatusCode.TooManyRequests)throw new DeviceAccessException("device_rate_limited");
    }
    /// <summary>
    /// Falls back to a fixed label when the delegate is null, throws, or gives blank or fully
    /// stripped text. Otherwise it drops control, format and separator characters and keeps at most
    /// 100 UTF-16 units.
    /// </summary>
    string InstallationLabel()
    {
        string? value;
        try{value=label?.Invoke();}catch(Exception){return "DRAVONOR client installation";}
        if(string.IsNullOrWhiteSpace(value))return "DRAVONOR client installation";
        var sb=new StringBuilder(100);
        foreach(var rune in value.EnumerateRunes())
        {
            var category=Rune.GetUnicodeCategory(rune);
            if(category is UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator)continue;
            // Whole runes only: at length 99, a rune needing two UTF-16 units ends the loop,
            // leaving 99 rather than a split surrogate pair.
            if(sb.Length+rune.Utf16SequenceLength>100)break;sb.Append(rune.ToString());
        }
        var clean=sb.ToString().Trim();
        return clean.Length==0?"DRAVONOR client installation":clean;
    }
    async Task<string?> ReadAsync(string key,CancellationToken ct)
    {
        // Cancellation propagates unchanged, and any other storage failure becomes
        // device_local_storage_unavailable.
        try{return await storage.ReadAsync(key,ct);}catch(OperationCanceledException){throw;}catch(Exception){throw new DeviceAccessException("device_local_storage_unavailable");}
    }
    async Task WriteAsync(string key,string value,CancellationToken ct)
    {
        try{await storage.WriteAsync(key,value,ct);}catch(OperationCanceledException){throw;}catch(Exception){throw new DeviceAccessException("device_local_storage_unavailable");}
    }
    public static string Origin(Uri uri)
    {
        if(uri.Scheme!="https"||!string.IsNullOrEmpty(uri.UserInfo))throw new ArgumentException("Device access requires an HTTPS origin.");
        return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes.
    /// </summary>
    static string Hash(string text)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    /// <summary>
    /// Every request carries the bearer token, and the device header is added only when a
    /// credential is passed.
    /// </summary>
    static HttpRequestMessage Request(HttpMethod method,string uri,string token,DeviceCredential? credential=null)
    { var r=new HttpRequestMessage(method,uri); r.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",token); if(credential is not null)r.Headers.Add("X-DRAVONOR-Device",credential.ToHeaderValue()); return r; }
}
public sealed class DeviceAwareVaultHandler:DelegatingHandler
{
    readonly DeviceAccessClient access;readonly HttpClient transport;readonly Action<DeviceClientStatus>? changed;
    public DeviceAwareVaultHandler(DeviceAccessClient access,HttpClient deviceTransport,Action<DeviceClientStatus>? statusChanged=null){this.access=access;transport=deviceTransport;changed=statusChanged;}
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken ct)
    {
        var endpoint=request.RequestUri??throw new ArgumentException("Missing vault endpoint.");
        // A request without a Bearer token is refused before any device check or network call.
        if(request.Headers.Authorization is not{Scheme:"Bearer",Parameter:{} token})throw new DeviceAccessException("device_identity_missing");
        // Any caller-supplied device header is removed, so only the checked credential is sent.
        // The status callback fires before RequireOnlineAccess, so listeners also see pending or
        // revoked states for requests that are then refused.
        request.Headers.Remove("X-DRAVONOR-Device");var check=await access.CheckAsync(transport,endpoint,token,ct);changed?.Invoke(check.Status);DeviceAccessClient.RequireOnlineAccess(check.Status);
        if(check.Credential is not null)request.Headers.Add("X-DRAVONOR-Device",check.Credential.ToHeaderValue());
        // When the vault response carries a device denial, it is disposed before rethrowing;
        // otherwise the caller owns it.
        var response=await base.SendAsync(request,ct);try{await DeviceAccessClient.ThrowIfDeniedAsync(response,ct);}catch{response.Dispose();throw;}return response;
    }
    /// <summary>
    /// The handler owns the device transport and disposes it along with itself.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing)transport.Dispose();base.Dispose(disposing);}
}
