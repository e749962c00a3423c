using System.Text.RegularExpressions;
using Dravonor.Headless;

namespace Dravonor.Tests.App;

/// <summary>
/// MAUI's statics (Application.Current, the dispatcher, Essentials) are process-wide, so every App test
/// runs in this collection, one at a time, against one app started through the headless host.
/// </summary>
[CollectionDefinition("App", DisableParallelization = true)]
public sealed class AppCollection : ICollectionFixture<AppHost>;

public sealed class AppHost : IDisposable
{
    private readonly string state = Path.Combine(Path.GetTempPath(), $"dravonor-host-{Guid.NewGuid():N}.json");
    public AppHost() { Host = new HeadlessHost(state); Host.Start(); }
    public HeadlessHost Host { get; }
    /// <summary>How long a test lets async work run before it gives up waiting for a screen.</summary>
    public static readonly TimeSpan Deadline = TimeSpan.FromSeconds(20);
    /// <summary>The number the screen gives the control with this text.</summary>
    public static string Number(string screen, string text) =>
        Regex.Match(screen, $@"^\[(\d+)\] {Regex.Escape(text)}", RegexOptions.Multiline).Groups[1].Value;
    /// <summary>Leaves the app as it starts: on its workspace, locked, with no dialog open.</summary>
    public string Reset()
    {
        var screen = Host.Execute("show");
        for (var i = 0; i < 5 && !screen.StartsWith("== DRAVONOR · Team workspace =="); i++)
            screen = Host.Execute(screen.StartsWith("ALERT ") || screen.StartsWith("ACTION SHEET ") ? "cancel" : "back");
        return Host.Execute("click " + Number(screen, "Lock"));
    }
    public void Dispose() => File.Delete(state);
}

[Collection("App")]
public class HostTests(AppHost app)
{
    [Fact]
    public void TheAppStartsOnItsWorkspace()
    {
        var screen = app.Reset();
        Assert.StartsWith("== DRAVONOR · Team workspace ==\nYour infrastructure. Together.", screen);
        foreach (var button in new[] { "Sign in with browser", "Connect / unlock vault", "Add host", "Add macro", "Review and run" })
            Assert.Matches($@"(?m)^\[\d+\] {Regex.Escape(button)}$", screen);
    }
}
