using System.Text.Json;

namespace Dravonor.Core;

/// <summary>
/// Bounded UI favorites/recent IDs only. Local refreshable preferences; never saved
/// workspace truth, credentials, audit, sync, or search payload.
/// </summary>
public sealed class HostNavigationState
{
    public const int MaximumFavorites = 128;
    public const int MaximumRecent = 20;
    public const int MaximumSerializedCharacters = 64 * 1024;
    private readonly List<Guid> favorites = new();
    private readonly List<Guid> recent = new();
    /// <summary>
    /// Replaced wholesale by Prune; every filter and check reads the current set.
    /// </summary>
    private HashSet<Guid> validIds;

    private HostNavigationState(IEnumerable<Guid> validIds) =>
        this.validIds = ValidIds(validIds);

    /// <summary>Favorite refs in favorite order.</summary>
    public IReadOnlyList<Guid> Favorites => Array.AsReadOnly(favorites.ToArray());

    /// <summary>Most recent first.</summary>
    public IReadOnlyList<Guid> Recent => Array.AsReadOnly(recent.ToArray());

    /// <summary>
    /// Roam key from an HTTPS base URL and opaque workspace ID. No host names,
    /// targets, audit, credentials, or vault content are ever part of the result.
    /// </summary>
    public static string ScopeKey(Uri server, Guid workspaceId)
    {
        ArgumentNullException.ThrowIfNull(server);
        if (!server.IsAbsoluteUri || server.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(server.UserInfo) || !string.IsNullOrEmpty(server.Query) ||
            !string.IsNullOrEmpty(server.Fragment))
        {
            throw new ArgumentException(
                "Use an HTTPS server base URL without credentials, query or fragment.",
                nameof(server));
        }

        if (workspaceId == Guid.Empty)
            throw new ArgumentException("Workspace ID is required.", nameof(workspaceId));
        var normalizedServer = server.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped) +
                               server.AbsolutePath.TrimEnd('/');
        var hash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(normalizedServer)));
        // Hex SHA-256 plus the workspace id in N format gives one stable key per server and
        // workspace pair.
        return $"host-navigation.{hash}.{workspaceId:N}";
    }

    /// <summary>
    /// Parses roaming JSON into a fresh state, dropping unknown refs and duplicates and trimming to the limits.
    /// Missing or corrupt JSON or oversized input yields the empty valid state.
    /// </summary>
    public static HostNavigationState Load(string? json, IEnumerable<Guid> validIds)
    {
        var state = new HostNavigationState(validIds);
        // The length is checked before parsing so oversized input is never deserialized and simply
        // yields empty lists.
        if (json is null ||
            json.Length > MaximumSerializedCharacters ||
            string.IsNullOrWhiteSpace(json))
        {
            return state;
        }

        try
        {
            // Small bounded shape; never log JSON or persist raw fragments elsewhere.
            var loaded = JsonSerializer.Deserialize<StoredState>(json, new JsonSerializerOptions
            {
                MaxDepth = 8
            });
            if (loaded is not null)
            {
                // Filter drops Guid.Empty, unknown ids and duplicates, then caps the count,
                // keeping the stored order.
                state.favorites.AddRange(state.Filter(loaded.Favorites, MaximumFavorites));
                state.recent.AddRange(state.Filter(loaded.Recent, MaximumRecent));
            }
        }
        catch (JsonException)
        {
        }

        return state;
    }

    /// <summary>Favorite an unfavorited host (if room) or remove a favorite. Unknown host → throw.</summary>
    public void ToggleFavorite(Guid id)
    {
        RequireKnown(id);
        // Toggling removes an existing favorite first, so the limit only blocks adding a new one.
        if (favorites.Remove(id)) return;
        if (favorites.Count >= MaximumFavorites)
            throw new ArgumentException(
                $"At most {MaximumFavorites} favorite hosts are supported.", nameof(id));
        favorites.Add(id);
    }

    /// <summary>Record a completed connection; moves it to the front and trims to <see cref="MaximumRecent"/>.</summary>
    public void RecordConnected(Guid id)
    {
        RequireKnown(id);
        // Removing before inserting keeps each id listed once; the list grows by at most one, so
        // dropping a single tail item keeps it at 20.
        recent.Remove(id);
        recent.Insert(0, id);
        if (recent.Count > MaximumRecent)
            recent.RemoveAt(recent.Count - 1);
    }

    /// <summary>Empties only the recent list (favorites unchanged). Refreshable; no workspace write.</summary>
    public void ClearRecent() => recent.Clear();

    /// <summary>Drops unknown refs from both lists after tombstone/prune or workspace update.</summary>
    public void Prune(IEnumerable<Guid> knownIds)
    {
        validIds = ValidIds(knownIds);
        favorites.RemoveAll(id => !validIds.Contains(id));
        recent.RemoveAll(id => !validIds.Contains(id));
    }

    /// <summary>Small atomic roaming payload: bounded Guids only, never targets.</summary>
    public string Serialize() =>
        JsonSerializer.Serialize(new StoredState(favorites.ToArray(), recent.ToArray()));

    private IEnumerable<Guid> Filter(Guid[]? ids, int limit) =>
        (ids ?? [])
        .Where(id => id != Guid.Empty && validIds.Contains(id))
        .Distinct()
        .Take(limit);

    private static HashSet<Guid> ValidIds(IEnumerable<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Guid.Empty is never a valid id, even when it is supplied.
        return ids.Where(id => id != Guid.Empty).ToHashSet();
    }

    private void RequireKnown(Guid id)
    {
        if (id == Guid.Empty || !validIds.Contains(id))
            throw new ArgumentException("The host is not in the current vault.", nameof(id));
    }

    private sealed record StoredState(Guid[] Favorites, Guid[] Recent);
}
