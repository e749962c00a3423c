/*
 * Reads and writes one workspace's vault as JSON over HTTPS. The constructor configures the given
 * HttpClient with the base address and bearer token that ReadAsync and WriteAsync then rely on. A
 * write sends the revision the caller last read, and the server's answer decides between success
 * and conflict.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Dravonor.Core;

public sealed class VaultConflictException : Exception
{
    public VaultConflictException() : base("The vault changed on another device. Reload before saving.")
    {
    }
}

public sealed class VaultClient
{
    private readonly HttpClient http;
    private readonly string route;

    public VaultClient(HttpClient http, Uri endpoint, string token, Guid workspaceId)
    {
        if (endpoint.Scheme != "https") throw new ArgumentException("Vault sync requires HTTPS.");
        if (workspaceId == Guid.Empty) throw new ArgumentException("Workspace ID is required.");
        route = $"/api/workspaces/{workspaceId:D}/vault";
        this.http = http;
        // Mutates the caller's HttpClient, so anything else sharing it inherits this address and
        // token.
        http.BaseAddress = endpoint;
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public async Task<VaultSnapshot> ReadAsync(CancellationToken ct = default) =>
        await http.GetFromJsonAsync<VaultSnapshot>(route, ct) ?? throw new IOException("Empty server response.");

    public async Task<long> WriteAsync(long revision, VaultEnvelope envelope, CancellationToken ct = default)
    {
        using var response = await http.PutAsJsonAsync(route, new VaultWrite(revision, envelope), ct);
        // Checked before EnsureSuccessStatusCode so a 409 becomes VaultConflictException, not
        // HttpRequestException.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict) throw new VaultConflictException();
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<VaultSnapshot>(ct))!.Revision;
    }
}
