using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Dravonor.Ssh;
using Dravonor.Tests.Ssh;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace Dravonor.Tests.App;

/// <summary>
/// The workspace screen's SSH terminal, multi-host execution and RDP button, driven through the host
/// stand-in against the test sshd (tests/sshd/start.sh) and the team server stand-in.
/// </summary>
[Collection("App")]
public class TerminalJobTests(AppHost app) : IDisposable
{
    static readonly Dictionary<string, string> Ssh = SshServerTests.Settings;
    static readonly string TeamServer = WorkspaceJobTests.Server;
    string screen = "";

    string Do(params string[] lines)
    {
        foreach (var line in lines) screen = app.Host.Execute(line);
        return screen;
    }

    /// <summary>Lets async work run until the screen matches the pattern.</summary>
    string Until(string pattern)
    {
        for (var clock = Stopwatch.StartNew(); !Regex.IsMatch(Do("wait 100"), pattern, RegexOptions.Multiline) && clock.Elapsed < AppHost.Deadline;) { }
        Assert.Matches(new Regex(pattern, RegexOptions.Multiline), screen);
        return screen;
    }

    string Click(string text) => Do("click " + AppHost.Number(screen, text));

    /// <summary>Sends the typed text and waits until the page has sent it and emptied the field.</summary>
    string Send(string button) { Click(button); return Until(@"^\[1\] Type text, then Enter to send a line: $"); }

    /// <summary>The number of the check box before a label.</summary>
    string Box(string label) => Regex.Match(screen, $@"^\[(\d+)\] \[[ x]\]\n{Regex.Escape(label)}", RegexOptions.Multiline).Groups[1].Value;

    /// <summary>The number of a button in a host's row.</summary>
    string InRow(string host, string button) =>
        Regex.Match(screen, $@"^{host} · \w+\n.*\n(?:\[\d+\] .*\n)*?\[(\d+)\] {Regex.Escape(button)}$", RegexOptions.Multiline).Groups[1].Value;

    /// <summary>Signs in when no token is cached and unlocks a new, empty team vault.</summary>
    void UnlockNewVault()
    {
        Do("show");
        Click("Connect / unlock vault");
        if (screen.StartsWith("== Sign in to your team ==")) { Do("set 1 " + TeamServer); Click("Continue"); }
        Until("^== Team connection ==");
        Do("set 1 " + TeamServer, $"set 2 {Guid.NewGuid()}", "set 3 " + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        Click("Continue");
        Until("synced revision 0$");
    }

    void AddHost(string protocol, string name, params string[] fields)
    {
        Click("Add host");
        Do(protocol, "set 1 " + name);
        for (var i = 0; i < fields.Length; i++) Do($"set {i + 2} {fields[i]}");
        Click("Continue");
        Do("Root");
        Until($"^{name} · ");
    }

    void AddSshHost(string name, string password, string pin) =>
        AddHost("SSH", name, Ssh["HOST"], Ssh["PORT"], Ssh["USER"], password, pin);

    public void Dispose() => app.Reset();

    /// <summary>Gives the open terminal's output area its size, as a platform's layout pass does.</summary>
    static void LayOutTerminal(double width, double height) => Application.Current!.Dispatcher.DispatchAsync(() =>
    {
        IView scroll = ((Grid)((ContentPage)((NavigationPage)Application.Current.Windows[0].Page!).CurrentPage).Content).Children.OfType<ScrollView>().First();
        scroll.Measure(width, height);
        scroll.Arrange(new Rect(0, 0, width, height));
    }).Wait();

    [Fact]
    public async Task TerminalShowsTheShellTakesInputAndKeysAndClosesOnLeaving()
    {
        UnlockNewVault();
        AddSshHost("shell", Ssh["PASSWORD"], Ssh["PIN"]);
        Do("click " + InRow("shell", "Open terminal"));
        // Sized while connecting: 100 columns of 8.5 and 30 rows of 18 device-independent pixels.
        LayOutTerminal(858, 546);
        Until(@"^Connected · (.*\n)+.*\$ ?$");
        Do("set 1 stty size"); Send("Send line");
        Until("^30 100$");

        // Send text without Enter, arrow back over "c", insert "b", then Send line with an empty field.
        Do("set 1 echo ac-");
        Send("Send text"); Click("←"); Click("←");
        Do("set 1 b"); Send("Send text"); Send("Send line");
        Until("^abc-$");
        Do("set 1 sleep 30"); Send("Send line");
        Until(@"\$ sleep 30$");
        Click("Ctrl+C");
        Do("set 1 echo $((6*7)) pid-$$x"); Send("Send text"); Click("Backspace"); Send("Send line");
        var pid = int.Parse(Regex.Match(Until(@"^42 pid-\d+$"), @"^42 pid-(\d+)$", RegexOptions.Multiline).Groups[1].Value);

        Do("check " + Box("Hide typing"), "set 1 secret");
        Assert.Matches(@"(?m)^\[1\] Type text, then Enter to send a line: \*{6}$", screen);
        Send("Send line");
        Until("secret: command not found$");

        // Leaving the page ends the remote shell.
        async Task<bool> Alive() => (await new SshCommandRunner().RunAsync(SshServerTests.HostFor(SshServerTests.Password),
            SshServerTests.Password, $"kill -0 {pid}", default)).ExitCode == 0;
        Assert.True(await Alive());
        Assert.StartsWith("== DRAVONOR · Team workspace ==", Do("back"));
        for (var clock = Stopwatch.StartNew(); await Alive() && clock.Elapsed < AppHost.Deadline;) await Task.Delay(100);
        Assert.False(await Alive(), "the shell outlived the page");

        // Another server key ends the connection before sign-in; the page says so.
        AddSshHost("wrongkey", Ssh["PASSWORD"], "SHA256:" + new string('A', 43));
        Do("click " + InRow("wrongkey", "Open terminal"));
        Until("^Session failed. Check connectivity, credentials and the verified host-key fingerprint.$");
        Do("back");
    }

    [Fact]
    public void ReviewedCommandRunsOnTickedHostsAndCanBeCancelled()
    {
        UnlockNewVault();
        AddSshHost("good", Ssh["PASSWORD"], Ssh["PIN"]);
        AddSshHost("bad", "not-the-password", Ssh["PIN"]);
        Do("check " + Box("good · "), "check " + Box("bad · "));
        Do($"set {AppHost.Number(screen, "Command to execute on selected SSH hosts")} echo $USER; exit 4");
        Assert.Equal($"ALERT Execute on these hosts?: good ({Ssh["HOST"]})\nbad ({Ssh["HOST"]})\n\necho $USER; exit 4 [Run command/Cancel]",
            Click("Review and run"));
        Do("accept");
        Until(@"^Finished · 0/2 succeeded$");
        Assert.Contains($"good · exit 4\n{Ssh["USER"]}\n", screen);
        Assert.Matches(@"bad · exit failed\n\n.*Permission denied", screen);

        Do($"set {AppHost.Number(screen, "Command to execute on selected SSH hosts")} sleep 30");
        Click("Review and run");
        Do("accept", "wait 1000");
        Click("Cancel execution");
        Until("^Canceled. Commands already sent may still run remotely.$");
    }

    [Fact]
    public void RdpHostOffWindowsShowsThePlatformGap()
    {
        UnlockNewVault();
        AddHost("RDP", "desktop", Ssh["HOST"], "3389", "someone");
        Assert.Equal("ALERT RDP platform gap: The current PoC opens the Windows Remote Desktop client. Embedded RDP and other platforms are not implemented yet. [/OK]",
            Do("click " + InRow("desktop", "Open in Windows Remote Desktop")));
        Do("accept");
    }
}
