namespace Dravonor.Core;

/// <summary>
/// Review row for one pin; Outcome is Match, Imported, Replaced, or Conflict (present
/// when the host already had a different pin).
/// </summary>
public sealed record KnownHostReview(string Subject, string Outcome, string? Fingerprint = null);

/// <summary>
/// Disposable, revalidated known_hosts pin plan. Only matched existing hosts change;
/// nothing else in the workspace is touched. Conflicts replace the stored pin (review
/// labels them). Hashed and wildcard lines are skipped with separate counts. No host
/// IDs or keys in review text.
/// </summary>
public sealed class KnownHostsImportPlan
{
    private readonly Workspace basis;
    private readonly Dictionary<Guid, string> pins;

    public IReadOnlyList<KnownHostReview> Rows { get; }

    /// <summary>Hosts that get a pin (match, imported, or replaced).</summary>
    public int ImportedCount => pins.Count;

    internal KnownHostsImportPlan(
        Workspace workspace,
        Dictionary<Guid, string> pins,
        List<KnownHostReview> rows)
    {
        // Keeps a private copy so later edits to the passed workspace cannot change the baseline
        // that Apply compares against.
        basis = WorkspaceRecovery.Copy(workspace);
        this.pins = pins;
        Rows = rows.AsReadOnly();
    }

    /// <summary>Loss-free replace of only the matched hosts' pins; same contract as the other disposable plans.</summary>
    public Workspace Apply(Workspace current)
    {
        // The current workspace is copied before comparing, so any change since the plan was built
        // rejects the apply.
        if (!WorkspaceRecovery.Same(basis, WorkspaceRecovery.Copy(current)))
        {
            throw new InvalidOperationException(
                "The workspace changed after host-key review. Choose the file again.");
        }

        var result = current with
        {
            Hosts = current.Hosts.Select(host =>
                pins.TryGetValue(host.Id, out var pin)
                    ? host with { HostKeySha256 = pin }
                    : host).ToArray()
        };
        // The result is validated again before it is returned.
        result.Validate();
        return result;
    }
}
