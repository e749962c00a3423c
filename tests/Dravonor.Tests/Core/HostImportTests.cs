/*
 * Covers the known_hosts, MobaXterm and OpenSSH config importers. Each builds a plan from text
 * against a workspace, with per-row outcomes and counts, and the plan is then applied. Formats the
 * importers cannot represent faithfully are refused as a whole with ArgumentException, while
 * single unusable entries become skipped rows. The readers accept only bounded UTF-8 input and
 * name the format in their errors.
 */
using Dravonor.Core;

namespace Dravonor.Tests.Core;

public class HostImportTests
{
    [Fact]
    public void KnownHostsFillsOnlyUnsetPinsOfMatchingHostsAndRefusesAChangedWorkspace()
    {
        var (key, pin) = Fx.Ed25519(1);
        var web = Fx.Ssh("web");
        var db = Fx.Ssh("db", port: 2222) with { HostKeySha256 = Fx.Ed25519(2).Pin };
        var other = Fx.Ssh("other");
        var workspace = Fx.Ws(hosts: [web, db, other]);
        // The first entry matches web case-insensitively on port 22 and db through its bracketed
        // port. Hashed hosts are skipped. The last web key is not a valid blob and so does not
        // make web ambiguous.
        var text = $"# comment\nWEB.example,[db.example]:2222 ssh-ed25519 {key}\n|1|hashed ssh-ed25519 {key}\nweb.example ssh-ed25519 AAAA\n";

        var plan = KnownHostsImport.CreatePlan(workspace, text);
        var updated = plan.Apply(workspace);

        Assert.Equal(1, plan.ImportedCount);
        // Only web gains a pin. db keeps its differing pin, and other has no entry.
        Assert.Equal([pin, db.HostKeySha256, null], updated.Hosts.Select(h => h.HostKeySha256));
        Assert.Contains(plan.Rows, r => r.Outcome.StartsWith("Skipped: hashed"));
        Assert.Contains(plan.Rows, r => r.Outcome.StartsWith("Skipped: existing pin differs"));
        // The plan is bound to the workspace it was made from.
        Assert.Throws<InvalidOperationException>(() => plan.Apply(workspace.RemoveHost(other.Id)));
    }

    [Fact]
    public void KnownHostsSkipsAmbiguousKeysAndMalformedKeysAndRejectsMarkers()
    {
        var web = Fx.Ssh("web");
        var workspace = Fx.Ws(hosts: [web]);
        var twoKeys = $"web.example ssh-ed25519 {Fx.Ed25519(1).Base64}\nweb.example ssh-ed25519 {Fx.Ed25519(2).Base64}\n";
        var plan = KnownHostsImport.CreatePlan(workspace, twoKeys);
        Assert.Equal(0, plan.ImportedCount);
        // Two distinct valid keys for one host import neither.
        Assert.Contains(plan.Rows, r => r.Outcome.StartsWith("Skipped: multiple distinct keys"));
        // The blob's declared type must match the line's key type.
        Assert.Equal(0, KnownHostsImport.CreatePlan(workspace, $"web.example ssh-rsa {Fx.Ed25519(1).Base64}").ImportedCount);
        // A marker line refuses the whole file.
        Assert.Throws<ArgumentException>(() => KnownHostsImport.CreatePlan(workspace, $"@revoked web.example ssh-ed25519 {Fx.Ed25519(1).Base64}"));
    }

    [Fact]
    public void MobaXtermBookmarksBecomeHostsInTheirFolders()
    {
        // Only the Bookmarks section is read. SubRep gives the bookmarks' folder path, Prod then
        // Web.
        const string ini = "[Misc]\nweb=ignored\n[Bookmarks]\nSubRep=Prod\\Web\nImgNum=42\n" +
            "web=#109#0%web.example%2222%root#x#0##-1\n" +
            "desk=#91#4%desk.example%3389%admin#x#0##-1\n" +
            "telnet=#98#1%old.example%23%root#x#0##-1\n";
        var plan = MobaXtermImport.CreatePlan(Workspace.Empty, ini);
        var workspace = plan.Apply(Workspace.Empty);

        // web and desk are added in two new groups, and the third bookmark is skipped.
        Assert.Equal((2, 2, 1), (plan.AddedCount, plan.AddedGroupCount, plan.SkippedCount));
        var web = Assert.Single(workspace.Hosts, h => h.Name == "web");
        // Hosts land in the innermost folder of SubRep.
        Assert.Equal(("web.example", 2222, ConnectionProtocol.Ssh, "Web"), (web.Address, web.Port, web.Protocol, workspace.Groups.Single(g => g.Id == web.GroupId).Name));
        Assert.Contains(workspace.Hosts, h => h.Name == "desk" && h.Protocol == ConnectionProtocol.Rdp);
        // RowNumber counts lines of the ini text from one, and only bookmark entries get rows.
        Assert.Equal([6, 7, 8], plan.Rows.Select(r => r.RowNumber));
    }

    [Theory]
    [InlineData("[Bookmarks]\nSubRep=\n")]
    [InlineData("[Bookmarks]\nSubRep=\na=#109#0%a.example%22%root#x#0##-1\n[Bookmarks]\nSubRep=\nb=#109#0%b.example%22%root#x#0##-1\n")]
    [InlineData("[Bookmarks]\nSubRep=\na=#109#0%a.example %22%root#x#0##-1\n")]
    [InlineData("[Bookmarks]\nSubRep=a/b\na=#109#0%a.example%22%root#x#0##-1\n")]
    public void MobaXtermRefusesEmptyRepeatedOrUntidyConfigs(string ini) =>
        Assert.Throws<ArgumentException>(() => MobaXtermImport.CreatePlan(Workspace.Empty, ini));

    [Fact]
    public void OpenSshConfigAddsLiteralHostsAndSkipsUnsupportedOrDuplicateBlocks()
    {
        var existing = Fx.Ssh("old", "db.example") with { Username = "admin" };
        var workspace = Fx.Ws(hosts: [existing]);
        // Port=2222 shows that the key=value form is accepted.
        const string config = "# team hosts\nHost web\n  HostName web.example\n  User root\n  Port=2222\n" +
            "Host jump\n  User ops\nHost odd\n  User x\n  ProxyJump web\nHost db2\n  HostName DB.example\n  User admin\n";
        var plan = OpenSshConfigImport.CreatePlan(workspace, config);
        var updated = plan.Apply(workspace);

        // web and jump are added. odd is skipped for ProxyJump, and db2 duplicates the existing
        // db.example host case-insensitively.
        Assert.Equal((2, 2), (plan.AddedCount, plan.SkippedCount));
        Assert.Contains(updated.Hosts, h => h is { Name: "web", Address: "web.example", Port: 2222, Username: "root", CredentialId: null });
        // With no HostName the alias becomes the address, and the port defaults to 22.
        Assert.Contains(updated.Hosts, h => h is { Name: "jump", Address: "jump", Port: 22, Username: "ops" });
        Assert.Equal([false, false], plan.Rows.Where(r => r.Name is "odd" or "db2").Select(r => r.WillImport));
    }

    [Theory]
    [InlineData("User root\nHost web\n")]
    [InlineData("Host web\n  User root\nInclude other\n")]
    [InlineData("Host *.example\n  User root\n")]
    [InlineData("Host web\n  User root\nHost WEB\n  User root\n")]
    [InlineData("# nothing\n")]
    public void OpenSshConfigRefusesGlobalOptionsIncludesPatternsRepeatsAndEmptyFiles(string config) =>
        Assert.Throws<ArgumentException>(() => OpenSshConfigImport.CreatePlan(Workspace.Empty, config));

    [Fact]
    public async Task ReadersAcceptOnlyBoundedUtf8TextAndNameTheirFormat()
    {
        // Valid multi-byte UTF-8 is decoded.
        Assert.Equal("é", await KnownHostsImport.ReadAsync(new MemoryStream("é"u8.ToArray())));
        // One byte over MaximumBytes, or an invalid UTF-8 sequence, is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => KnownHostsImport.ReadAsync(new MemoryStream(new byte[KnownHostsImport.MaximumBytes + 1])));
        await Assert.ThrowsAsync<ArgumentException>(() => KnownHostsImport.ReadAsync(new MemoryStream([0xC3, 0x28])));
        Assert.Contains("OpenSSH config", (await Assert.ThrowsAsync<ArgumentException>(() => OpenSshConfigImport.ReadAsync(new MemoryStream([0xFF])))).Message);
        Assert.Contains("MobaXterm configuration", (await Assert.ThrowsAsync<ArgumentException>(() => MobaXtermImport.ReadAsync(new MemoryStream(new byte[OpenSshConfigImport.MaximumBytes + 1])))).Message);
    }
}
