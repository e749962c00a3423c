namespace Dravonor.Core;

/// <summary>
/// The encrypted vault as last synced, kept on the device for one server scope and workspace.
/// </summary>
public sealed record OfflineVaultSnapshot(int Version, string Scope, Guid WorkspaceId, long Revision, DateTimeOffset SavedAt, VaultEnvelope Envelope);
