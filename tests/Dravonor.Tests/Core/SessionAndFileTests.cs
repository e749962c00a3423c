/*
 * Checks session tabs and file handling. SessionTabs holds up to 32 slots shared by open tabs and
 * pending reservations, and it rejects adds or replaces from an older generation. Every refused or
 * closed session goes to the close callback. The rest covers password binding, credential choices,
 * remote directory history, text preview, ordered transfers, and local download names.
 */
using System.Text;
using Dravonor.Core;

namespace Dravonor.Tests.Core;

public class SessionAndFileTests
{
    [Fact]
    public void SessionTabsAddSwitchReplaceAndCloseSessionsWithinTheirGeneration()
    {
        var closed = new List<string>();
        // Every session that is closed, replaced or refused is passed to closed.Add, so the list
        // records the order of closing.
        var tabs = new SessionTabs<string>(closed.Add);
        var generation = tabs.Generation;
        var reservation = tabs.Reserve();
        // One reservation takes one of the 32 slots before any tab exists. Adding with that
        // reservation uses it up rather than taking a second slot.
        Assert.Equal((31, 1), (tabs.AvailableSlots, tabs.PendingAttempts));
        var a = tabs.Add("a", "s1", generation, reservation: reservation);
        var b = tabs.Add("b", "s2", generation);
        Assert.Equal((30, 0, b), (tabs.AvailableSlots, tabs.PendingAttempts, tabs.SelectedId));
        // With two tabs, the tab next to b is a in both directions.
        Assert.Equal((a, a), (tabs.AdjacentId(), tabs.AdjacentId(previous: true)));

        // Only the first mark on an unselected tab reports new activity; marking the selected b
        // reports nothing. Selecting a clears its flag.
        Assert.True(tabs.MarkOutputActivity(a));
        Assert.False(tabs.MarkOutputActivity(a) || tabs.MarkOutputActivity(b));
        tabs.Select(a);
        Assert.False(tabs.HasOutputActivity(a));

        var plan = tabs.CaptureClosePlan(_ => true);
        tabs.ValidateClosePlan(plan);
        tabs.Rename(a, " web ");
        Assert.Throws<InvalidOperationException>(() => tabs.ValidateClosePlan(plan));
        Assert.Throws<ArgumentException>(() => tabs.Rename(a, " "));

        tabs.Replace(b, "s2", "s3", generation);
        Assert.Equal([b], tabs.InitialBroadcastExclusions(_ => true));
        // A replace that expects s2 after it was already replaced is canceled, and its new session
        // s4 is closed.
        Assert.Throws<OperationCanceledException>(() => tabs.Replace(b, "s2", "s4", generation));
        tabs.Move(b, 0);
        Assert.Equal(["s3", "web"], tabs.Tabs.Select(t => t.Session == "s1" ? t.Name : t.Session));
        tabs.Close(a);
        Assert.Equal(b, tabs.SelectedId);

        var pending = tabs.Reserve();
        // CloseAll starts a new generation. An add with the old generation, or with a reservation
        // made before CloseAll, is canceled and its session closed.
        tabs.CloseAll();
        Assert.Throws<OperationCanceledException>(() => tabs.Add("late", "s5", generation));
        Assert.Throws<OperationCanceledException>(() => tabs.Add("late", "s6", tabs.Generation, reservation: pending));
        // The closing order is s2 (replaced), s4 (stale replace), s1 (closed tab), s3 (CloseAll),
        // then the two late sessions.
        Assert.Equal(["s2", "s4", "s1", "s3", "s5", "s6"], closed);
        Assert.Equal(32, tabs.AvailableSlots);
        // Once the stale reservation is released, all 32 slots are free; 32 reservations fill them
        // and the 33rd fails.
        for (var i = 0; i < 32; i++) tabs.Reserve();
        Assert.Throws<InvalidOperationException>(() => tabs.Reserve());
    }

    [Fact]
    public void PasswordSavesAttachANewCredentialOnlyToAnUnchangedHost()
    {
        Host ssh = Fx.Ssh("web"), rdp = Fx.Rdp("desk");
        var workspace = Fx.Ws(hosts: [ssh, rdp]);
        var password = Fx.Pw("web password");

        var saved = SshPasswordSignIn.Save(workspace, ssh, password);
        Assert.Equal(password.Id, saved.Hosts[0].CredentialId);
        Assert.Equal([password], saved.Credentials);
        // Save refuses a host that already has a credential, or one that differs from its copy in
        // the workspace (here the port).
        Assert.Throws<ArgumentException>(() => SshPasswordSignIn.Save(saved, ssh, Fx.Pw()));
        Assert.Throws<ArgumentException>(() => SshPasswordSignIn.Save(workspace, ssh with { Port = 2222 }, password));
        // A transient binding needs a password credential and an SSH host.
        Assert.Throws<ArgumentException>(() => SshPasswordSignIn.BindTransient(ssh, new Credential(Guid.NewGuid(), "key", null, CredentialKind.PrivateKey, "KEY")));
        Assert.Throws<ArgumentException>(() => SshPasswordSignIn.BindTransient(rdp, password));

        var withRdp = RdpPasswordSave.Apply(workspace, rdp, password);
        Assert.Equal(password.Id, withRdp.Hosts[1].CredentialId);
        Assert.Throws<ArgumentException>(() => RdpPasswordSave.Apply(withRdp, withRdp.Hosts[1], Fx.Pw()));
        // The RDP save refuses a workspace that already holds this credential, and it refuses SSH
        // hosts.
        Assert.Throws<ArgumentException>(() => RdpPasswordSave.Apply(saved, rdp, password));
        Assert.Throws<ArgumentException>(() => RdpPasswordSave.Apply(workspace, ssh, password));
    }

    [Fact]
    public void CredentialChoicesOfferOnlyWhatTheProtocolCanUse()
    {
        Credential key = new(Guid.NewGuid(), "deploy key", null, CredentialKind.PrivateKey, "KEY"), b = Fx.Pw("b-ops"), a = Fx.Pw("A-ops");
        var ssh = HostCredentialChoices.Create(ConnectionProtocol.Ssh, [b, key, a]);
        // SSH lists None, New password and New private key first, then saved credentials in name
        // order: "A-ops", "b-ops", "deploy key".
        Assert.Equal([HostCredentialChoiceKind.None, HostCredentialChoiceKind.NewPassword, HostCredentialChoiceKind.NewPrivateKey], ssh.Take(3).Select(c => c.Kind));
        Assert.Equal([a.Id, b.Id, key.Id], ssh.Skip(3).Select(c => c.CredentialId));
        var rdp = HostCredentialChoices.Create(ConnectionProtocol.Rdp, [b, key, a]);
        // RDP has two entries without a credential and then only the passwords; the private key is
        // left out.
        Assert.Equal([null, null, a.Id, b.Id], rdp.Select(c => c.CredentialId));
        // Find matches on kind and id and ignores the label, so "renamed" still finds index 3.
        Assert.Equal(3, HostCredentialChoices.Find(rdp, new(HostCredentialChoiceKind.Saved, b.Id, "renamed")));
        Assert.Equal(-1, HostCredentialChoices.Find(rdp, new(HostCredentialChoiceKind.Saved, key.Id)));
    }

    [Fact]
    public void DirectoryNavigationKeepsBrowserLikeHistoryOfConfirmedPaths()
    {
        var nav = new RemoteDirectoryNavigation();
        // Visit returns a ticket for a normalised absolute path. Commit records the directory only
        // once the server has confirmed it.
        nav.Commit(nav.Visit("/srv/app/.."), "/srv");
        nav.Commit(nav.Visit("/var/log"), "/var/log");
        var stale = nav.Visit("/tmp");
        // The /tmp ticket was taken before Back was committed, so committing it is refused as
        // stale.
        nav.Commit(nav.Back(), "/srv");
        Assert.Equal(("/srv", false, true), (nav.Current, nav.CanBack, nav.CanForward));
        Assert.Throws<InvalidOperationException>(() => nav.Commit(stale, "/tmp"));
        // Going up after Back drops the forward entry /var/log, as a browser does.
        nav.Commit(nav.Up(), "/");
        Assert.Equal(["/srv", "/"], nav.History);
        // A confirmed path that is not normalised is refused.
        Assert.Throws<ArgumentException>(() => nav.Commit(nav.Visit("/a"), "/a/../b"));
        Assert.Throws<ArgumentException>(() => nav.Visit("relative"));
        Assert.Throws<InvalidOperationException>(() => nav.Forward());

        nav.ToggleBookmark();
        nav.ToggleBookmark();
        Assert.Empty(nav.Bookmarks);
        // 16 bookmarks fill the list, so bookmarking a 17th directory throws.
        for (var i = 0; i < 16; i++) { nav.Commit(nav.Visit($"/d{i}"), $"/d{i}"); nav.ToggleBookmark(); }
        nav.Commit(nav.Visit("/x"), "/x");
        Assert.Throws<InvalidOperationException>(() => nav.ToggleBookmark());
        Assert.Equal("/a", RemoteDirectoryNavigation.Parent("/a/b"));
    }

    [Fact]
    public async Task TextPreviewDecodesUtf8AndFlagsBinaryOrTruncatedFiles()
    {
        static Task<RemoteTextPreview> Read(byte[] bytes) => RemoteTextPreview.ReadAsync(new MemoryStream(bytes));
        // The UTF-8 byte-order mark is stripped, while CR, LF and tab are kept as text.
        var text = await Read([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("héllo\r\n\tok")]);
        Assert.Equal(("héllo\r\n\tok", false, false), (text.Text, text.IsBinary, text.IsTruncated));
        // A NUL byte, or the invalid UTF-8 pair C3 28, marks the file as binary.
        Assert.True((await Read([(byte)'a', 0, (byte)'b'])).IsBinary);
        Assert.True((await Read([0xC3, 0x28])).IsBinary);

        // The input is 65,535 'a' bytes followed by the two bytes of "é" and then 'z'. The text
        // stops at 65,535 characters and is flagged truncated, not binary.
        var cut = await Read([.. new byte[65_535].Select(_ => (byte)'a'), .. "é"u8, (byte)'z']);
        Assert.Equal((65_535, true, false), (cut.Text.Length, cut.IsTruncated, cut.IsBinary));
    }

    static FileTransferItem Item(string destination) => new(Guid.NewGuid(), Path.GetFileName(destination), destination);

    [Fact]
    public async Task TransferQueueRunsFilesInOrderAndStopsAtTheFirstFailure()
    {
        FileTransferItem[] plan = [Item("/srv/a"), Item("/srv/b"), Item("/srv/c")];
        var updates = new List<FileTransferProgress>();
        // Each transfer reports 10 and then 5. The results keep 10, so a lower later report does
        // not reduce the count.
        var results = await FileTransferQueue.RunAsync(plan, (item, progress, _) =>
        {
            progress.Report(10);
            progress.Report(5);
            return item == plan[1] ? Task.FromException(new IOException()) : Task.CompletedTask;
        }, progress: updates.Add);

        // The second item fails, the queue stops, and the third is reported as never started.
        Assert.Equal([(FileTransferState.Completed, 10L), (FileTransferState.Failed, 10L), (FileTransferState.NotStarted, 0L)], results.Select(r => (r.State, r.BytesTransferred)));
        Assert.Equal([FileTransferState.Completed, FileTransferState.Failed, FileTransferState.NotStarted], plan.Select(i => updates.Last(u => u.ItemId == i.Id).State));

        using var cts = new CancellationTokenSource();
        // Canceling during the first item marks it Canceled and leaves the rest NotStarted.
        var cancelled = await FileTransferQueue.RunAsync(plan, (_, _, ct) => { cts.Cancel(); ct.ThrowIfCancellationRequested(); return Task.CompletedTask; }, cts.Token);
        Assert.Equal([FileTransferState.Canceled, FileTransferState.NotStarted, FileTransferState.NotStarted], cancelled.Select(r => r.State));

        // Duplicate remote destinations and ".." segments are refused. For local targets, names
        // that differ only by case count as duplicates.
        await Assert.ThrowsAsync<ArgumentException>(() => FileTransferQueue.RunAsync([Item("/srv/a"), Item("/srv/a")], (_, _, _) => Task.CompletedTask));
        await Assert.ThrowsAsync<ArgumentException>(() => FileTransferQueue.RunAsync([Item("/srv/../a")], (_, _, _) => Task.CompletedTask));
        await Assert.ThrowsAsync<ArgumentException>(() => FileTransferQueue.RunLocalAsync([Item("a.txt"), Item("A.TXT")], (_, _, _) => Task.CompletedTask));
    }

    /// <summary>
    /// Each name is refused: device names with or without an extension, a superscript digit after
    /// "lpt", a colon stream, a trailing dot, "..", and a control character.
    /// </summary>
    [Theory]
    [InlineData("nul.txt")]
    [InlineData("COM1")]
    [InlineData("lpt²")]
    [InlineData("a:b")]
    [InlineData("x.")]
    [InlineData("..")]
    [InlineData("a\u0001")]
    public void DownloadNamesRefuseWindowsDevicesStreamsAndAliases(string name) => Assert.False(LocalDownloadName.IsValid(name));

    [Fact]
    public void DownloadCreatesOneNewFileAndNeverOverwrites()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // The using block closes the first file, so the second CreateNew fails on the existing
            // name, not on a sharing conflict. The one written byte is left intact.
            using (var stream = LocalDownloadName.CreateNew(folder, "report.txt")) stream.WriteByte(1);
            Assert.Throws<IOException>(() => LocalDownloadName.CreateNew(folder, "report.txt"));
            Assert.Equal(1, new FileInfo(Path.Combine(folder, "report.txt")).Length);
            // The folder must be absolute and the name must stay inside it.
            Assert.Throws<ArgumentException>(() => LocalDownloadName.CreateNew("relative", "x.txt"));
            Assert.Throws<ArgumentException>(() => LocalDownloadName.CreateNew(folder, "../x.txt"));
        }
        finally { Directory.Delete(folder, true); }
    }
}
