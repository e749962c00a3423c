// Stand-in for the team's vault server: GET and PUT of /api/workspaces/{id}/vault with
// optimistic revisions. It keeps each workspace's encrypted envelope exactly as the client sent it
// and never decrypts it. Every request needs a Bearer access token issued by SignInProvider.
// The vaults live in memory.
using System.Text.Json;

namespace Dravonor.TeamServer;

public sealed class VaultServer(SignInProvider provider)
{
    public sealed record Snapshot(long Revision, JsonElement? Envelope);
    public sealed record Write(long? ExpectedRevision, JsonElement? Envelope);

    private readonly Dictionary<Guid, Snapshot> vaults = [];

    public void Map(WebApplication app)
    {
        var route = app.MapGroup("/api/workspaces/{id:guid}/vault").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && provider.IsValid(header[7..].Trim()))
                return await next(context);
            context.HttpContext.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
            return Results.Unauthorized();
        });
        route.MapGet("", (Guid id) =>
        {
            lock (vaults) return Results.Json(vaults.GetValueOrDefault(id, new Snapshot(0, null)));
        });
        route.MapPut("", (Guid id, Write write) =>
        {
            if (write.ExpectedRevision is not { } expected || write.Envelope is not { ValueKind: JsonValueKind.Object } envelope)
                return Results.Json(new { error = "invalid_request" }, statusCode: 400);
            lock (vaults)
            {
                var current = vaults.GetValueOrDefault(id, new Snapshot(0, null));
                // Another device saved first: nothing is stored and the client must reload.
                if (expected != current.Revision) return Results.Conflict();
                vaults[id] = new Snapshot(current.Revision + 1, envelope.Clone());
                return Results.Json(new { revision = current.Revision + 1 });
            }
        });
    }
}
