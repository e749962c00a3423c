/*
 * Keeps an in-memory list of named host-ID sets, capped in count and size, and matches a set
 * against a snapshot of live sessions. Load parses JSON and rebuilds the list through Save, so
 * stored data passes the same checks as user input, and any bad entry empties the whole result.
 * Items hands out copies, so callers cannot alter the stored arrays. Resolve reuses Save on a
 * throwaway instance only to validate a preset before it filters sessions.
 */
namespace Dravonor.Core;

public sealed record BroadcastTargetPreset(string Name, Guid[] HostIds);

/// <summary>
/// Named broadcast targets. The UI supplies a snapshot of sessions; only connected
/// sessions whose host is part of the preset are resolved.
/// </summary>
public sealed class BroadcastTargetPresets
{
    public const int MaximumPresets = 20;
    public const int MaximumHosts = 32;
    public const int MaximumJsonCharacters = 64 * 1024;

    private readonly List<BroadcastTargetPreset> presets = [];

    /// <summary>
    /// Each record is copied with a fresh HostIds array, because a record `with` copy alone would
    /// share the same array.
    /// </summary>
    public IReadOnlyList<BroadcastTargetPreset> Items => [.. presets.Select(p => p with
    {
        HostIds = [.. p.HostIds]
    })];

    /// <summary>Malformed or oversized data yields an empty preset list.</summary>
    public static BroadcastTargetPresets Load(string? json)
    {
        var result = new BroadcastTargetPresets();
        // The length check runs before parsing, so text over 65,536 characters never reaches the
        // deserializer.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaximumJsonCharacters) return result;
        try
        {
            var decoded = System.Text.Json.JsonSerializer.Deserialize<BroadcastTargetPreset[]>(json,
                new System.Text.Json.JsonSerializerOptions { MaxDepth = 8 });
            if (decoded is null || decoded.Length > MaximumPresets) return result;
            foreach (var item in decoded)
            {
                // A null entry, a null host array or a repeated name (ignoring case) rejects the
                // whole input rather than skipping that entry.
                if (item is null || item.HostIds is null || result.presets.Any(p => string.Equals(
                    p.Name, item.Name, StringComparison.OrdinalIgnoreCase)))
                    return new();
                // Save throws ArgumentException on a bad name or host list, and the catch below
                // turns that into an empty list.
                result.Save(item.Name, item.HostIds);
            }
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or ArgumentException)
        {
            return new();
        }
        return result;
    }

    public void Save(string name, IEnumerable<Guid> hostIds)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(hostIds);
        name = name.Trim();
        if (name.Length is < 1 or > 80 || name.Any(char.IsControl))
            throw new ArgumentException("Use a preset name of 1–80 characters without controls.");
        // Taking one element past the limit is enough to detect too many hosts without enumerating
        // an unbounded sequence.
        var hosts = hostIds.Take(MaximumHosts + 1).ToArray();
        if (hosts.Length is < 1 or > MaximumHosts || hosts.Contains(Guid.Empty) ||
            hosts.Distinct().Count() != hosts.Length)
            throw new ArgumentException("Choose 1–32 distinct saved SSH hosts.");
        // Names match ignoring case, so saving "Prod" over "prod" replaces that preset in place,
        // keeps its position and adopts the new spelling.
        int index = presets.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        // Replacing an existing preset is still allowed when the list is full.
        if (index < 0 && presets.Count == MaximumPresets)
            throw new ArgumentException("At most 20 target presets can be saved per vault on this device.");
        var item = new BroadcastTargetPreset(name, hosts);
        if (index < 0) presets.Add(item); else presets[index] = item;
    }

    public void Remove(string name) => presets.RemoveAll(
        p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    public string Serialize() => System.Text.Json.JsonSerializer.Serialize(presets);

    /// <summary>
    /// Validates the preset and the session snapshot, then returns the IDs of the connected
    /// sessions whose host belongs to the preset.
    /// </summary>
    public static IReadOnlySet<Guid> Resolve(BroadcastTargetPreset preset,
        IReadOnlyList<PresetSession> sessions)
    {
        // The instance is discarded; this call only makes an invalid preset throw
        // ArgumentException.
        new BroadcastTargetPresets().Save(preset.Name, preset.HostIds);
        if (sessions.Count > MaximumHosts || sessions.Select(s => s.Id).Distinct().Count() != sessions.Count ||
            sessions.Any(s => s.Id == Guid.Empty || s.HostId == Guid.Empty))
            throw new ArgumentException("Invalid live session set.");
        var hosts = preset.HostIds.ToHashSet();
        // Example: preset hosts {A, B} with sessions (s1, A, connected), (s2, B, not connected)
        // and (s3, C, connected) yield {s1}.
        return sessions.Where(s => s.Connected && hosts.Contains(s.HostId)).Select(s => s.Id).ToHashSet();
    }
}

/// <summary>Snapshot of a session from the user interface; it carries no credentials.</summary>
public sealed record PresetSession(Guid Id, Guid HostId, bool Connected);
