/*
 * Immutable record pairing a vault endpoint URI with its identifier.
 */
namespace Dravonor.App;

public sealed record VaultSelection(Uri Endpoint,Guid Id);
