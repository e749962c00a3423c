/*
 * Performs a three-way merge of workspace snapshots: basis is the common starting point, candidate
 * holds local edits, and the latest snapshot passed to Review holds the server state. Review
 * matches records of each kind by Guid, starts from the server's records and lays non-conflicting
 * local changes on top; records changed differently on both sides are reported as conflicts unless
 * a choice names a side. The resulting plan carries a merged workspace only when nothing conflicts
 * and the result validates. Resolve reruns Review with choices against the same server snapshot,
 * and Apply returns the merge only if the current server still equals that snapshot.
 */
namespace Dravonor.Core;

public sealed class WorkspaceRecovery
    (Workspace basis, Workspace candidate)
{
    /// <summary>
    /// Cap on the total count of groups, hosts, credentials, macros and tunnel profiles in one
    /// snapshot; Copy throws ArgumentException above it.
    /// </summary>
    public const int MaximumRecords = 10_000;
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 characters, summed over the text fields Copy counts.
    /// </summary>
    public const int MaximumCharacters = 4 * 1024 * 1024;
    /// <summary>
    /// Both snapshots pass through Copy here, so an invalid or oversized input throws at
    /// construction and later edits to the caller's arrays do not reach these copies.
    /// </summary>
    private readonly Workspace basis = Copy(basis), candidate = Copy(candidate);

    /// <summary>
    /// Starts with no choices, so every record changed differently on both sides lands in Conflicts
    /// and the plan cannot apply until Resolve supplies sides.
    /// </summary>
    public WorkspaceRecoveryPlan Review(Workspace latest) =>
        Review(latest, new Dictionary<RecoveryRecord, RecoveryChoice>());

    private WorkspaceRecoveryPlan Review(Workspace latest,
        IReadOnlyDictionary<RecoveryRecord, RecoveryChoice> choices)
    {
        // This validated copy becomes the plan's reviewedServer and is captured by the resolve
        // callback, so later resolutions compare against the same server state.
        latest = Copy(latest);
        // These lists are shared by all five merge calls, so entries appear grouped in call order:
        // Group, Host, Credential, Macro, Tunnel profile.
        var changes = new List<string>(); var serverChanges = new List<string>(); var conflicts = new List<string>();
        var records = new List<RecoveryConflict>(); var resolutions = new List<string>();
        T[] merge<T>(string kind, T[] before, T[] proposed, T[] remote,
            Func<T, Guid> id, Func<T, T, bool>? equal = null) where T : class
        {
            equal ??= EqualityComparer<T>.Default.Equals;
            // ToDictionary throws ArgumentException if one snapshot holds two records with the
            // same Id.
            var old = before.ToDictionary(id); var mine = proposed.ToDictionary(id);
            // Seeding with the server's records keeps every server addition, update and deletion
            // unless a local change overrides it.
            var theirs = remote.ToDictionary(id); var merged = new Dictionary<Guid, T>(theirs);
            // Null means absent: two absent values are equal, and one absent value never equals a
            // present one.
            bool same(T? left, T? right) => left is null ? right is null
                : right is not null && equal(left, right);
            // Example: an Id only on the server gives oldValue null and is listed as add; an Id
            // only in the basis is listed as delete.
            foreach (var key in old.Keys.Union(theirs.Keys))
            {
                old.TryGetValue(key, out var oldValue); theirs.TryGetValue(key, out var remoteValue);
                if (!same(oldValue, remoteValue))
                    serverChanges.Add($"{kind} {key:D}: {(oldValue is null ? "add" : remoteValue is null ? "delete" : "update")}");
            }
            foreach (var key in old.Keys.Union(mine.Keys))
            {
                old.TryGetValue(key, out var oldValue); mine.TryGetValue(key, out var localValue);
                theirs.TryGetValue(key, out var remoteValue);
                // Records the local side left unchanged are skipped, leaving the server's version
                // in merged.
                if (same(oldValue, localValue)) continue;
                var description = $"{kind} {key:D}: {(oldValue is null ? "add" : localValue is null ? "delete" : "update")}";
                changes.Add(description);
                // A conflict needs the server to have changed the record and to differ from the
                // local result; if both sides deleted it, same(null, null) holds and the local
                // change simply applies.
                if (!same(remoteValue, oldValue) && !same(remoteValue, localValue))
                {
                    var record = new RecoveryRecord(kind, key);
                    // Labels are relative to the basis: absent means delete, missing from the
                    // basis means add, otherwise update.
                    string action(T? value) => value is null ? "delete" : oldValue is null ? "add" : "update";
                    records.Add(new(record, action(localValue), action(remoteValue)));
                    // Without a choice the local change is not applied, so merged keeps the server
                    // version and the plan will not apply.
                    if (!choices.TryGetValue(record, out var choice))
                    { conflicts.Add(description + " conflicts with a server change"); continue; }
                    resolutions.Add($"{kind} {key:D}: keep {(choice is RecoveryChoice.Local ? "local" : "server")} whole record " +
                        $"({(choice is RecoveryChoice.Local ? localValue is null ? "delete" : "present" : remoteValue is null ? "delete" : "present")})");
                    // Choices take whole records with no field-level merge; Server leaves merged
                    // as it is, while Local falls through to overwrite or remove the entry.
                    if (choice is RecoveryChoice.Server) continue;
                }
                if (localValue is null) merged.Remove(key);
                else merged[key] = localValue;
            }
            return [.. merged.Values];
        }
        var workspace = new Workspace(
            merge("Group", basis.Groups, candidate.Groups, latest.Groups, item => item.Id),
            merge("Host", basis.Hosts, candidate.Hosts, latest.Hosts, item => item.Id),
            merge("Credential", basis.Credentials, candidate.Credentials, latest.Credentials, item => item.Id),
            merge("Macro", basis.Macros, candidate.Macros, latest.Macros, item => item.Id, MacroEquals))
        { TunnelProfiles = merge("Tunnel profile", basis.TunnelProfiles,
            candidate.TunnelProfiles, latest.TunnelProfiles, item => item.Id) };
        // Validation runs only without record conflicts, because changes that do not conflict per
        // record can still make an invalid workspace together; that failure becomes one conflict
        // and leaves merged null.
        if (conflicts.Count is 0)
        {
            try { workspace.Validate(); }
            catch (ArgumentException)
            {
                conflicts.Add("The combined changes create invalid references or settings. No records can be recovered together automatically.");
            }
        }
        // Copy rechecks the record and character limits on the merged result, which can exceed
        // them even when each input did not; that throws ArgumentException out of Review.
        return new(latest, conflicts.Count is 0 ? Copy(workspace) : null,
            [.. changes], [.. serverChanges], [.. conflicts], [.. records],
            [.. resolutions], selected => Review(latest, selected));
    }

    /// <summary>
    /// Compares arrays element by element and in order, so the same records in a different order
    /// count as a change; macros use MacroEquals because of their Steps arrays.
    /// </summary>
    internal static bool Same(Workspace left, Workspace right) =>
        left.Groups.AsSpan().SequenceEqual(right.Groups) && left.Hosts.AsSpan().SequenceEqual(right.Hosts)
        && left.Credentials.AsSpan().SequenceEqual(right.Credentials)
        && left.TunnelProfiles.AsSpan().SequenceEqual(right.TunnelProfiles)
        && left.Macros.Length == right.Macros.Length
        && !left.Macros.Where((item, i) => !MacroEquals(item, right.Macros[i])).Any();

    /// <summary>
    /// Record equality would compare the Steps arrays by reference, so both sides blank Steps to
    /// compare the other members, then compare the steps element by element.
    /// </summary>
    private static bool MacroEquals(Macro left, Macro right) =>
        left with { Steps = [] } == right with { Steps = [] }
        && left.Steps.AsSpan().SequenceEqual(right.Steps);

    internal static Workspace Copy(Workspace value)
    {
        ArgumentNullException.ThrowIfNull(value);
        value.Validate();
        // Summing as long keeps the total from overflowing int; for example 4,000 hosts plus 6,001
        // credentials gives 10,001 and throws.
        if ((long)value.Groups.Length + value.Hosts.Length + value.Credentials.Length
            + value.Macros.Length + value.TunnelProfiles.Length > MaximumRecords)
            throw new ArgumentException("Conflict recovery supports at most 10,000 records per snapshot.");
        long characters = 0;
        // A null field adds zero, and only the fields listed below count toward the limit.
        static void count(IEnumerable<string?> fields, ref long characters)
        { foreach (var field in fields) characters += field?.Length ?? 0; }
        foreach (var group in value.Groups) count([group.Name], ref characters);
        foreach (var host in value.Hosts) count([host.Name, host.Address, host.Username, host.HostKeySha256], ref characters);
        foreach (var credential in value.Credentials)
            count([credential.Name, credential.Password, credential.PrivateKey, credential.Passphrase], ref characters);
        foreach (var macro in value.Macros)
        {
            count([macro.Name, macro.Command], ref characters);
            foreach (var step in macro.Steps) count([step.Command], ref characters);
        }
        foreach (var profile in value.TunnelProfiles) count([profile.Name, profile.Destination], ref characters);
        if (characters > MaximumCharacters)
            throw new ArgumentException("Conflict recovery snapshot exceeds its 4 Mi-character text limit.");
        // Each collection, and each macro's Steps, gets a new array, so the result shares no
        // arrays with value, though the element records are the same references.
        return value with
        {
            Groups = [.. value.Groups],
            Hosts = [.. value.Hosts],
            Credentials = [.. value.Credentials],
            Macros = [.. value.Macros.Select(item => item with { Steps = [.. item.Steps] })],
            TunnelProfiles = [.. value.TunnelProfiles]
        };
    }
}

public readonly record struct RecoveryRecord(string Kind, Guid Id);

public sealed record RecoveryConflict(RecoveryRecord Record, string LocalOperation, string ServerOperation);

/// <summary>
/// Holds the outcome of one review: change descriptions, conflicts, the optional merged workspace
/// and a callback that reruns the review with choices.
/// </summary>
public sealed class WorkspaceRecoveryPlan
{
    /// <summary>
    /// Server snapshot the review was computed against; Apply refuses any other current server
    /// state.
    /// </summary>
    private readonly Workspace reviewedServer;
    /// <summary>
    /// Null when any conflict remains or the combined result failed validation.
    /// </summary>
    private readonly Workspace? merged;
    /// <summary>
    /// Reruns Review with the same basis, candidate and reviewed server, taking only the choices
    /// passed in.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<RecoveryRecord, RecoveryChoice>, WorkspaceRecoveryPlan> resolve;
    public IReadOnlyList<RecoveryConflict> RecordConflicts { get; }
    public IReadOnlyList<string> Resolutions { get; }
    public IReadOnlyList<string> Changes { get; }
    public IReadOnlyList<string> Conflicts { get; }
    public IReadOnlyList<string> ServerChanges { get; }
    public bool CanApply => merged is not null;

    internal WorkspaceRecoveryPlan(Workspace reviewedServer, Workspace? merged,
        string[] changes, string[] serverChanges, string[] conflicts,
        RecoveryConflict[] recordConflicts, string[] resolutions,
        Func<IReadOnlyDictionary<RecoveryRecord, RecoveryChoice>, WorkspaceRecoveryPlan> resolve)
    {
        this.reviewedServer = reviewedServer;
        this.merged = merged;
        this.resolve = resolve;
        // ReadOnlyCollection wrappers keep callers from modifying the plan's arrays.
        Changes = Array.AsReadOnly(changes);
        ServerChanges = Array.AsReadOnly(serverChanges);
        Conflicts = Array.AsReadOnly(conflicts);
        RecordConflicts = Array.AsReadOnly(recordConflicts);
        Resolutions = Array.AsReadOnly(resolutions);
    }

    /// <summary>
    /// Each call passes only its own choices, so choices from earlier Resolve calls are not carried
    /// over; conflicts left without a choice stay unresolved.
    /// </summary>
    public WorkspaceRecoveryPlan Resolve(
        IReadOnlyDictionary<RecoveryRecord, RecoveryChoice> choices)
    {
        ArgumentNullException.ThrowIfNull(choices);
        // Copies the choices so later changes to the caller's dictionary cannot affect the new
        // review.
        var supplied = choices.ToDictionary(item => item.Key, item => item.Value);
        var known = RecordConflicts.Select(item => item.Record).ToHashSet();
        // Rejects records that were not reviewed conflicts, and undefined values such as
        // (RecoveryChoice)5.
        if (supplied.Any(item => !known.Contains(item.Key) || !Enum.IsDefined(item.Value)))
            throw new ArgumentException("Recovery choices must identify reviewed conflicting records and valid sides.",
                nameof(choices));
        return resolve(supplied);
    }

    /// <summary>
    /// The staleness check runs before the merged check, so a changed server reports itself even
    /// for a plan with conflicts; the caller must review again against the new snapshot.
    /// </summary>
    public Workspace Apply(Workspace currentServer)
    {
        currentServer = WorkspaceRecovery.Copy(currentServer);
        if (!WorkspaceRecovery.Same(reviewedServer, currentServer))
            throw new InvalidOperationException("The server snapshot changed after recovery review.");
        if (merged is null)
            throw new InvalidOperationException("Conflicting edits require manual resolution; nothing was merged.");
        // Returns a fresh copy so the caller cannot alter the arrays held by this plan.
        return WorkspaceRecovery.Copy(merged);
    }
}
