/*
 * Immutable records: a vault's id, name and key-availability flag, and a key string.
 */
namespace Dravonor.Core;

public sealed record AvailableVault(Guid Id, string Name, bool KeyAvailable);
public sealed record VaultKeyResponse(string Key);
