/*
 * Per-device vault options: reconnect, sync interval in minutes, offline cache.
 */
using Microsoft.Maui.Storage;

namespace Dravonor.App;

public sealed record VaultDeviceSettings(
    bool Reconnect,
    int SyncMinutes,
    bool OfflineCache);
