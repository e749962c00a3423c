/*
 * Flattens a validated workspace's saved hosts into a searchable list and answers text and
 * protocol queries against it. The constructor computes each host's group path and connection
 * route once, so Find only filters and sorts that precomputed array. A query is split on spaces,
 * and each term must appear, ignoring case, in the name, address, username or group path. Results
 * rank exact name matches first, then name prefixes, then the rest, with fixed tie-breakers. At
 * most 30 results are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravonor.Core;

public sealed record SavedHostMatch(
    Guid Id,
    string Name,
    string Address,
    int Port,
    string Username,
    ConnectionProtocol Protocol,
    string GroupPath,
    string Route);

public sealed class SavedHostSearch
{
    public const int MaximumResults = 30;
    public const int MaximumQueryCharacters = 200;
    /// <summary>
    /// Built once in the constructor from immutable values, so later edits to the workspace are not
    /// seen by Find.
    /// </summary>
    private readonly SavedHostMatch[] entries;

    public SavedHostSearch(Workspace workspace)
    {
        workspace.Validate();
        // ToDictionary throws on duplicate ids, and the indexers below throw if a referenced group
        // or jump host id is absent.
        var hosts = workspace.Hosts.ToDictionary(host => host.Id);
        var groups = workspace.Groups.ToDictionary(group => group.Id);
        // Walks ParentId links from the host's group up to the top, then reverses the names; a
        // group "Prod" under "Eu" yields "Eu / Prod", and a null group yields "(root)".
        string groupPath(Guid? id)
        {
            var names = new List<string>();
            while (id is { } current)
            {
                var group = groups[current];
                names.Add(group.Name);
                id = group.ParentId;
            }
            names.Reverse();
            return names.Count == 0 ? "(root)" : string.Join(" / ", names);
        }
        entries = workspace.Hosts.Select(host =>
        {
            var route = host.JumpHostId is { } jumpId
                ? $"Via {hosts[jumpId].Name} ({hosts[jumpId].Address}:{hosts[jumpId].Port})"
                : "Direct";
            return new SavedHostMatch(host.Id, host.Name, host.Address, host.Port,
                host.Username, host.Protocol, groupPath(host.GroupId), route);
        })
        .ToArray();
    }

    public IReadOnlyList<SavedHostMatch> Find(string? query, ConnectionProtocol? protocol = null)
    {
        if (protocol is { } selected && !Enum.IsDefined(selected))
            throw new ArgumentException("Unknown connection protocol.", nameof(protocol));
        // A null or blank query produces no terms, and All over no terms is true, so every host
        // passing the protocol filter matches.
        query = query?.Trim() ?? "";
        if (query.Length > MaximumQueryCharacters)
            throw new ArgumentException("Search is limited to 200 characters.");
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return Array.AsReadOnly(entries
            .Where(entry => (protocol is null || entry.Protocol == protocol.Value) &&
                terms.All(term => Contains(entry.Name, term) || Contains(entry.Address, term) ||
                    Contains(entry.Username, term) || Contains(entry.GroupPath, term)))
            .OrderBy(entry => string.Equals(entry.Name, query, StringComparison.OrdinalIgnoreCase) ? 0 :
                entry.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase) ? 1 : 2)
            .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.GroupPath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Address, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Id)
            .Take(MaximumResults)
            .ToArray());
    }

    /// <summary>
    /// Ordinal, case-insensitive substring test shared by every searched field.
    /// </summary>
    private static bool Contains(string value, string query) =>
        value.Contains(query, StringComparison.OrdinalIgnoreCase);
}
