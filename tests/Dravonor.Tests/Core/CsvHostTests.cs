/*
 * Imports a CSV host list into an empty workspace, creating nested groups, skipping a duplicate
 * host and filling protocol defaults, then exports and re-imports it to compare the host fields.
 */
using Dravonor.Core;

namespace Dravonor.Tests.Core;

public class CsvHostTests
{
    [Fact]
    public void ImportAddsHostsAndGroupsSkipsDuplicatesAndExportReadsBack()
    {
        const string csv = "name,address,protocol,port,username,group\n" +
            "web,web.example,ssh,22,root,Prod/Web\n" +
            "desk,desk.example,rdp,,,Office\n" +
            "web again,web.example,ssh,22,root,Prod\n";
        var plan = CsvHostImport.CreatePlan(Workspace.Empty, csv);
        var workspace = plan.Apply(Workspace.Empty);
        // Prod/Web and Office yield three groups. "web again" repeats the first row's address,
        // protocol, port and user, so it is the single skipped row.
        Assert.Equal((2, 3, 1), (plan.AddedCount, plan.AddedGroupCount, plan.SkippedCount));
        // Blank port and username on an rdp row become 3389 and Administrator.
        Assert.Contains(workspace.Hosts, h => h.Name == "desk" && h.Port == 3389 && h.Username == "Administrator" && h.CredentialId is null);

        var export = CsvHostExport.CreatePlan(workspace);
        var again = CsvHostImport.CreatePlan(Workspace.Empty, export.Csv).Apply(Workspace.Empty);
        Assert.Equal(workspace.Hosts.Select(h => (h.Name, h.Address, h.Port, h.Protocol, h.Username)).OrderBy(x => x.Name),
                     again.Hosts.Select(h => (h.Name, h.Address, h.Port, h.Protocol, h.Username)).OrderBy(x => x.Name));
        // A plan only applies to the workspace it was created from.
        Assert.Throws<InvalidOperationException>(() => plan.Apply(workspace));
    }
}
