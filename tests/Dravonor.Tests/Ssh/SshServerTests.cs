using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dravonor.Core;
using Dravonor.Ssh;
using Renci.SshNet.Common;

namespace Dravonor.Tests.Ssh;

/// <summary>Each SSH job against the OpenSSH server that tests/sshd/start.sh starts.</summary>
public class SshServerTests
{
    // No server, no settings: every test here fails rather than skips.
    internal static readonly Dictionary<string, string> Settings = File.ReadAllLines(
            Environment.GetEnvironmentVariable("DRAVONOR_TEST_SSH_SETTINGS") ?? "/tmp/dravonor-sshd/settings")
        .Select(line => line.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
    internal static readonly Credential Password = new(Guid.NewGuid(), "password", Settings["PASSWORD"]);
    readonly CancellationToken ct = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;

    internal static Host HostFor(Credential? credential, string? pin = null, string port = "PORT", Guid? jump = null) =>
        new(Guid.NewGuid(), "test", Settings["HOST"], int.Parse(Settings[port]), Settings["USER"],
            ConnectionProtocol.Ssh, null, credential?.Id, pin ?? Settings["PIN"], jump);

    [Fact]
    public async Task BatchRunsOnEachHostAndOnlyTheBadHostsFail()
    {
        var key = new Credential(Guid.NewGuid(), "key", null, CredentialKind.PrivateKey, File.ReadAllText(Settings["KEY"]));
        var wrong = new Credential(Guid.NewGuid(), "wrong", "not-the-password");
        Host byPassword = HostFor(Password), byKey = HostFor(key), badPassword = HostFor(wrong),
            badPin = HostFor(Password, SshHostKey.Fingerprint(new byte[] { 1 })),
            rdp = HostFor(Password) with { Protocol = ConnectionProtocol.Rdp };
        var workspace = new Workspace([], [byPassword, byKey, badPassword, badPin, rdp], [Password, key, wrong], []);

        var results = await new BatchExecutor(new SshCommandRunner()).RunAsync(workspace,
            workspace.Hosts.Select(h => h.Id), "echo out; echo err >&2; exit 3", 4, ct);

        Assert.Equal(4, results.Length);
        foreach (var ok in new[] { byPassword, byKey })
            Assert.Equal((3, "out\n", "err\n"), results.Single(r => r.HostId == ok.Id) is var r ? (r.ExitCode, r.Output, r.Error) : default);
        foreach (var bad in new[] { badPassword, badPin })
            Assert.Matches(".", results.Single(r => r.HostId == bad.Id && r.ExitCode is null).Error);
    }

    [Fact]
    public async Task TerminalRunsALineAndResizes()
    {
        await using var session = await SshTerminalSession.ConnectAsync(HostFor(Password), Password, 80, 24, ct);
        await using var output = session.ReadOutputAsync(ct).GetAsyncEnumerator(ct);
        async Task Until(string text)
        {
            var seen = new StringBuilder();
            while (!seen.ToString().Contains(text)) { Assert.True(await output.MoveNextAsync()); seen.Append(output.Current); }
        }
        await session.SendAsync("echo $((6*7))-done\n", ct);
        await Until("42-done");
        session.Resize(100, 30);
        await session.SendAsync("stty size\n", ct);
        await Until("30 100");
    }

    [Fact]
    public async Task SftpBrowsesTransfersAndEditsFiles()
    {
        await using var sftp = await SftpSession.ConnectAsync(HostFor(Password), Password, ct);
        var root = $"{sftp.WorkingDirectory}/t-{Guid.NewGuid():N}";
        await sftp.CreateDirectoryAsync(root, ct);
        await sftp.UploadAsync(new MemoryStream("hello sftp\n"u8.ToArray()), root + "/a.txt", ct: ct);
        Assert.Equal((root, 11L), (await sftp.BrowseDirectoryAsync(root, ct)) is var s ? (s.Path, s.Files.Single().Length) : default);
        Assert.Equal("hello sftp\n", (await sftp.PreviewTextAsync(root + "/a.txt", ct)).Text);
        var download = new MemoryStream();
        await sftp.DownloadAsync(root + "/a.txt", download, ct: ct);
        Assert.Equal("hello sftp\n"u8.ToArray(), download.ToArray());

        var file = (await sftp.ListAsync(root, ct)).Single();
        var partial = new MemoryStream(); partial.Write("hello"u8);
        await sftp.ResumeDownloadAsync(file, partial, 5, ct: ct);
        Assert.Equal("hello sftp\n"u8.ToArray(), partial.ToArray());
        var foreign = new MemoryStream(); foreign.Write("HELLO"u8);
        await Assert.ThrowsAsync<IOException>(() => sftp.ResumeDownloadAsync(file, foreign, 5, ct: ct));

        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var entry = new StreamWriter(archive.CreateEntry("dir/b.txt").Open())) entry.Write("zipped");
        zip.Position = 0;
        await sftp.UploadArchiveAsync(await ArchiveUploadPlan.BuildAsync(zip, ct), root + "/unz", ct: ct);
        Assert.Equal("zipped", (await sftp.PreviewTextAsync(root + "/unz/dir/b.txt", ct)).Text);
        var folder = (await sftp.ListAsync(root, ct)).Single(f => f.Name == "unz");
        var folderZip = new MemoryStream();
        await sftp.DownloadDirectoryArchiveAsync(await sftp.ReviewDirectoryDownloadAsync(folder, ct),
            _ => Task.FromResult<Stream>(folderZip), ct: ct);
        using (var read = new ZipArchive(new MemoryStream(folderZip.ToArray())))
            Assert.Equal("zipped", new StreamReader(read.GetEntry("unz/dir/b.txt")!.Open()).ReadToEnd());

        await sftp.RenameAsync(root + "/a.txt", root + "/c.txt", ct);
        var renamed = (await sftp.ListAsync(root, ct)).Single(f => f.Name == "c.txt");
        await sftp.ChangePermissionsAsync(renamed, "600", ct);
        var changed = (await sftp.ListAsync(root, ct)).Single(f => f.Name == "c.txt");
        Assert.Equal(0x180, changed.UnixPermissions & 0x1ff);
        await sftp.DeleteAsync(changed, ct);
        Assert.Equal(["unz"], (await sftp.ListAsync(root, ct)).Select(f => f.Name));
    }

    [Fact]
    public async Task TunnelsCarryBytesToAListener()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var echoPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(ct);
                _ = Task.Run(async () => { using (client) await client.GetStream().CopyToAsync(client.GetStream(), ct); });
            }
        });
        async Task Echo(int port, byte[]? socks = null)
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, port, ct);
            var stream = client.GetStream();
            if (socks is not null)
            {
                await stream.WriteAsync(socks, ct);
                var reply = new byte[8];
                await stream.ReadExactlyAsync(reply, ct);
                Assert.Equal(0x5a, reply[1]);
            }
            await stream.WriteAsync("ping"u8.ToArray(), ct);
            var back = new byte[4];
            await stream.ReadExactlyAsync(back, ct);
            Assert.Equal("ping"u8.ToArray(), back);
        }
        var host = HostFor(Password);

        await using (var local = await SshLocalTunnel.StartAsync(host, Password, "127.0.0.1", echoPort, 0, ct))
            await Echo(local.BoundPort);
        await using (var socks = await SshLocalTunnel.StartDynamicAsync(host, Password, 0, ct))
            await Echo(socks.BoundPort, [4, 1, (byte)(echoPort >> 8), (byte)echoPort, 127, 0, 0, 1, 0]);
        await using (var remote = await SshLocalTunnel.StartRemoteAsync(host, Password, "127.0.0.1", echoPort, 0, ct))
            await Echo(remote.BoundPort);

        var targetCredential = Password with { Id = Guid.NewGuid() };
        var target = HostFor(targetCredential, jump: host.Id);
        await using (var routed = await SshLocalTunnel.StartAsync(target, targetCredential, "127.0.0.1", echoPort, 0, ct,
            new SshJumpRoute(host, Password)))
            await Echo(routed.BoundPort);
        listener.Stop();
    }

    [Fact]
    public async Task HostKeyIsDiscoveredPinnedAndEnforcedBeforeSignIn()
    {
        var unpinned = HostFor(Password, pin: "");
        var offered = await SshHostKey.DiscoverAsync(unpinned, ct);
        Assert.Equal(Settings["PIN"], offered);

        var workspace = new Workspace([], [unpinned], [Password], []);
        var review = new HostKeyReview(unpinned, offered);
        Assert.Equal(HostKeyReviewState.FirstTrust, review.State);
        Assert.Equal(offered, review.Apply(workspace).Hosts.Single().HostKeySha256);

        // Another pin ends the key exchange, before any credential is offered.
        await Assert.ThrowsAsync<SshConnectionException>(() => SshTerminalSession.ConnectAsync(
            HostFor(Password, SshHostKey.Fingerprint(new byte[] { 2 })), Password, ct: ct));
    }

    [Fact]
    public async Task KeyboardInteractivePromptsAreAnsweredBySignIn()
    {
        var challenges = new List<SshAuthenticationChallenge>();
        var interaction = new SshAuthenticationInteraction((challenge, _) =>
        {
            challenges.Add(challenge);
            return Task.FromResult<IReadOnlyList<string>>(challenge.Prompts.Select(_ => Settings["PASSWORD"]).ToArray());
        });
        var host = HostFor(null, port: "PROMPT_PORT");
        await using var sftp = await SftpSession.ConnectAsync(host, null, ct, null, interaction);

        var prompt = challenges.SelectMany(c => c.Prompts).Single();
        Assert.Contains("Password", prompt.Label);
        Assert.False(prompt.Echo);
        Assert.Equal((host.Id, SshAuthenticationRole.Target), (challenges[0].Host.Id, challenges[0].Host.Role));
    }
}
