/*
 * Holds a device vault key with its PIN-protected form, failure count and retry time.
 */
using Dravonor.Core;

namespace Dravonor.App;

internal sealed record DeviceVaultKey(
    string Key,
    PinProtectedKey Protected,
    int Failures = 0,
    DateTimeOffset? RetryAfter = null);
