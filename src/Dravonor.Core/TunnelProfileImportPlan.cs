/*
 * Holds tunnel profiles chosen for import together with a private copy of the workspace they were
 * reviewed against. Apply appends them only when the same vault is open and WorkspaceRecovery.Same
 * accepts the current workspace as matching that copy, and it validates the result before
 * returning it.
 */
namespace Dravonor.Core;

using System.Linq;

public sealed class TunnelProfileImportPlan{
    readonly Guid vaultId;
    readonly Workspace basis;
    readonly TunnelProfile[] additions;
    public IReadOnlyList<string> Review{get;}
    public int AddedCount=>additions.Length;
    public int SkippedCount{get;}
    internal TunnelProfileImportPlan(
        Guid vaultId,Workspace basis,TunnelProfile[] additions,
        string[] review,int skipped)
    {
        this.vaultId=vaultId;
        // The arrays are copied, including each macro's Steps, so that later changes to the
        // caller's arrays cannot alter the basis that Apply compares against.
        this.basis=basis with{
            Groups=basis.Groups.ToArray(),
            Hosts=basis.Hosts.ToArray(),
            Credentials=basis.Credentials.ToArray(),
            Macros=basis.Macros.Select(m=>m with{
                Steps=m.Steps.ToArray()}).ToArray(),
            TunnelProfiles=basis.TunnelProfiles.ToArray()};
        this.additions=additions.ToArray();
        Review=Array.AsReadOnly(review);
        SkippedCount=skipped;
    }
    public Workspace Apply(Guid currentVaultId,Workspace current)
    {
        ArgumentNullException.ThrowIfNull(current);
        current.Validate();
        if(vaultId!=currentVaultId||!WorkspaceRecovery.Same(basis,current))
            throw new InvalidOperationException(
                "The vault changed after tunnel profile review. Choose the file again.");
        // New profiles go after the existing ones, so their order is kept; the Validate call below
        // throws if the combined list is rejected.
        var next=current with{TunnelProfiles=[..current.TunnelProfiles,..additions]};
        next.Validate();
        return next;
    }
}
