/*
 * Finds every host that depends on a credential, either by holding it or by routing through a jump
 * host that holds it, and builds a plan to swap that credential for another. Read checks the
 * credential exists, collects the rows, caps them at 2,048 and sorts them. Create checks both
 * credentials and the direct-host count, then freezes a copy of the workspace as it looked at
 * review time. Apply must receive a workspace identical to that copy, and only then repoints the
 * directly linked hosts to the replacement.
 */
namespace Dravonor.Core;

/// <summary>
/// A host may produce two rows: a direct one if it holds the credential itself, and an indirect one
/// if its jump host holds it.
/// </summary>
public sealed record CredentialUsageRow(
    Guid HostId, string Name, string Address, int Port, string Username, ConnectionProtocol Protocol,
    Guid? ViaHostId = null, string? ViaHostName = null)
{ public bool IsDirect => ViaHostId is null; }

public static class CredentialUsage
{
    /// <summary>Maximum usage rows in one review.</summary>
    public const int MaximumReviewRows = 2048;

    public static IReadOnlyList<CredentialUsageRow> Read(Workspace workspace, Guid credentialId)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        workspace.Validate();
        if (!workspace.Credentials.Any(c => c.Id == credentialId))
            throw new ArgumentException("The credential no longer exists.");
        // Holds only the hosts that use the credential directly, keyed by Id so the jump-host
        // lookup below is a single dictionary probe.
        var hosts = workspace.Hosts.Where(h => h.CredentialId == credentialId).ToDictionary(h => h.Id);
        var rows = new List<CredentialUsageRow>();
        foreach (var h in workspace.Hosts)
        {
            if (hosts.ContainsKey(h.Id)) rows.Add(new(h.Id, h.Name, h.Address, h.Port, h.Username, h.Protocol));
            // An indirect row is added whenever the jump host holds the credential, even if this
            // host itself uses a different credential.
            if (h.JumpHostId is { } jump && hosts.TryGetValue(jump, out var via))
                rows.Add(new(h.Id, h.Name, h.Address, h.Port, h.Username, h.Protocol, via.Id, via.Name));
        }
        if (rows.Count > MaximumReviewRows)
            throw new ArgumentException("Credential usage exceeds the 2,048-row review limit. Review a smaller inventory before reassigning.");
        // False sorts before true, so direct rows come first, then ordinal name order, with HostId
        // breaking ties between equal names.
        return Array.AsReadOnly(rows.OrderBy(r => !r.IsDirect).ThenBy(r => r.Name, StringComparer.Ordinal).ThenBy(r => r.HostId).ToArray());
    }
}
public sealed class CredentialReassignmentPlan
{
    /// <summary>Maximum directly linked hosts in one reassignment.</summary>
    public const int MaximumDirectHosts = 256;
    private readonly Workspace basis;
    private readonly Guid sourceId, replacementId;
    public string SourceName { get; }
    public string ReplacementName { get; }
    public CredentialKind SourceKind { get; }
    public CredentialKind ReplacementKind { get; }
    public IReadOnlyList<CredentialUsageRow> Rows { get; }
    /// <summary>
    /// ChangedCount counts hosts that Apply will edit; JumpDependencyCount counts hosts that are
    /// only affected through their jump host.
    /// </summary>
    public int ChangedCount => Rows.Count(row => row.IsDirect);
    public int JumpDependencyCount => Rows.Count(row => !row.IsDirect);

    private CredentialReassignmentPlan(
        Workspace workspace, Credential source, Credential replacement, IReadOnlyList<CredentialUsageRow> rows)
    {
        // Each array is copied, including every macro's step array, so that later edits to the
        // caller's arrays cannot alter the snapshot that Apply compares against.
        basis = workspace with
        {
            Groups = workspace.Groups.ToArray(), Hosts = workspace.Hosts.ToArray(), Credentials = workspace.Credentials.ToArray(),
            Macros = workspace.Macros.Select(m => m with { Steps = m.Steps.ToArray() }).ToArray(),
            TunnelProfiles = workspace.TunnelProfiles.ToArray()
        };
        sourceId = source.Id; replacementId = replacement.Id;
        SourceName = source.Name; ReplacementName = replacement.Name;
        SourceKind = source.Kind; ReplacementKind = replacement.Kind;
        Rows = rows;
    }
    public static CredentialReassignmentPlan Create(Workspace workspace, Guid sourceId, Guid replacementId)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        workspace.Validate();
        if (sourceId == replacementId) throw new ArgumentException("Choose a different replacement credential.");
        var source = workspace.Credentials.SingleOrDefault(c => c.Id == sourceId)
            ?? throw new ArgumentException("The source credential no longer exists.");
        var replacement = workspace.Credentials.SingleOrDefault(c => c.Id == replacementId)
            ?? throw new ArgumentException("The replacement credential no longer exists.");
        var rows = CredentialUsage.Read(workspace, sourceId);
        var directCount = rows.Count(row => row.IsDirect);
        // Only direct rows count here, so a credential used solely by jump hosts' dependents is
        // rejected, as is one held by 257 or more hosts.
        if (directCount is < 1 or > MaximumDirectHosts)
            throw new ArgumentException("Reassignment requires 1–256 directly linked hosts.");
        return new CredentialReassignmentPlan(workspace, source, replacement, rows);
    }
    public Workspace Apply(Workspace current)
    {
        ArgumentNullException.ThrowIfNull(current);
        current.Validate();
        // Record equality compares array members by reference, so each macro is compared with its
        // Steps blanked and its steps are then compared element by element, position by position.
        bool MacrosMatch() => basis.Macros.Length == current.Macros.Length
            && !basis.Macros.Where((m, i) =>
                m with { Steps = [] } != current.Macros[i] with { Steps = [] }
                || !m.Steps.AsSpan().SequenceEqual(current.Macros[i].Steps)).Any();
        // Any added, removed, reordered or edited item in any collection since Create makes the
        // plan stale.
        if (!basis.Groups.AsSpan().SequenceEqual(current.Groups)
            || !basis.Hosts.AsSpan().SequenceEqual(current.Hosts)
            || !basis.Credentials.AsSpan().SequenceEqual(current.Credentials)
            || !basis.TunnelProfiles.AsSpan().SequenceEqual(current.TunnelProfiles)
            || !MacrosMatch())
            throw new InvalidOperationException("The workspace changed after credential review. Review the reassignment again.");
        // Only direct host references change.
        var updated = current with
        {
            Hosts = current.Hosts.Select(h => h.CredentialId == sourceId ? h with { CredentialId = replacementId } : h).ToArray()
        };
        // The result is validated again before it is returned.
        updated.Validate();
        return updated;
    }
}
