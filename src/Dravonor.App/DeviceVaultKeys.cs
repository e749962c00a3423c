/*
 * Keeps a map from scope to DeviceVaultKey as one JSON string under a single secure storage entry.
 * Every call takes the same one-slot semaphore, so a save or replace reads the whole map, changes
 * one scope and writes it back with no other call interleaving.
 */
namespace Dravonor.App;

internal static class DeviceVaultKeys
{
    static readonly SemaphoreSlim Gate = new(1, 1);
    const string StorageKey = "device-vault-keys-v1";
    /// <summary>
    /// A missing entry reads as an empty map.
    /// </summary>
    static async Task<Dictionary<string, DeviceVaultKey>> ReadAsync() => System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, DeviceVaultKey>>(
        await Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(StorageKey) ?? "{}") ?? [];
    public static async Task<DeviceVaultKey?> GetAsync(string scope)
    { await Gate.WaitAsync(); try { return (await ReadAsync()).GetValueOrDefault(scope); } finally { Gate.Release(); } }
    public static async Task SaveAsync(string scope, DeviceVaultKey value, CancellationToken ct = default)
    {
        await Gate.WaitAsync(ct);
        // Cancellation is checked after the read and before the write, so a cancelled save leaves
        // storage unchanged.
        try { var old = await ReadAsync(); ct.ThrowIfCancellationRequested(); old[scope] = value;
            await Microsoft.Maui.Storage.SecureStorage.Default.SetAsync(
                StorageKey, System.Text.Json.JsonSerializer.Serialize(old)); }
        finally { Gate.Release(); }
    }
    public static async Task<bool> ReplaceAsync(
        string scope, DeviceVaultKey expected, DeviceVaultKey value, CancellationToken ct)
    {
        await Gate.WaitAsync(ct);
        try
        {
            var data = await ReadAsync(); ct.ThrowIfCancellationRequested();
            // The new value is written only if the stored value still matches expected under the
            // != operator; otherwise nothing is written and false is returned.
            if (data.GetValueOrDefault(scope) != expected) return false;
            data[scope] = value;
            await Microsoft.Maui.Storage.SecureStorage.Default.SetAsync(StorageKey, System.Text.Json.JsonSerializer.Serialize(data));
            return true;
        }
        finally { Gate.Release(); }
    }
    public static async Task ForgetAllAsync()
    {
        await Gate.WaitAsync();
        try { Microsoft.Maui.Storage.SecureStorage.Default.Remove(StorageKey);
            Microsoft.Maui.Storage.SecureStorage.Default.Remove(
                "key"); } finally { Gate.Release(); }
    }
}
