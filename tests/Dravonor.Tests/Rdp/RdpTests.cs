/*
 * Covers the RDP side without a live server. It checks viewport-to-display sizing and the
 * debounced resize queue, preference parsing errors, the native session state machine with its
 * generation checks, bounded diagnostics and their JSON export, connection option validation, and
 * the text of the generated launcher file. Session state and diagnostics are used together the way
 * a connection records them: one generation from BeginConnect tags every callback and entry.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Dravonor.Rdp;

namespace Dravonor.Tests.Rdp;

public class RdpTests
{
    [Fact]
    public void ViewportSizeIsSentOnceAfterTheQuietPeriod()
    {
        // The odd width 1367 is rounded down to 1366. A DPI of 144 is 1.5 times 96, giving scale
        // 150.
        var size = RdpDisplaySize.FromViewport(1367, 900, 144)!;
        Assert.Equal(new RdpDisplaySize(1366, 900, 150), size);
        // A viewport 199 pixels wide is too small and yields no size.
        Assert.Null(RdpDisplaySize.FromViewport(199, 900, 96));

        var queue = new RdpDisplayResizeQueue();
        var start = DateTimeOffset.UnixEpoch;
        Assert.True(queue.Schedule(1, size, start));
        // At 299 ms the quiet period has not elapsed. The size comes out only once QuietPeriod has
        // passed, and only once.
        Assert.Null(queue.TakeDue(start.AddMilliseconds(299), 1, loggedIn: true));
        Assert.Equal(size, queue.TakeDue(start + RdpDisplayResizeQueue.QuietPeriod, 1, loggedIn: true));
        // Scheduling the size that was already sent reports no change.
        Assert.False(queue.Schedule(1, size, start.AddSeconds(1)));

        // A new size before login is dropped, not held until login.
        var later = start.AddSeconds(2);
        Assert.True(queue.Schedule(1, size with { Width = 1600 }, later));
        Assert.Null(queue.TakeDue(later, 1, loggedIn: false));
        // After a size is dropped before login, it is not delivered later even once logged in.
        Assert.Null(queue.TakeDue(later.AddSeconds(1), 1, loggedIn: true));
    }

    [Theory]
    [InlineData("", typeof(ArgumentException), "The value cannot be an empty string.")]
    [InlineData("{\"version\":1,", typeof(JsonException), "Expected start of a property name or value")]
    [InlineData("{\"version\":2,\"Display\":0,\"Clipboard\":false,\"Audio\":false}", typeof(NotSupportedException), "Unsupported RDP preference version.")]
    [InlineData("{\"version\":1,\"Display\":4,\"Clipboard\":false,\"Audio\":false}", typeof(ArgumentOutOfRangeException), "Specified argument was out of the range of valid values.")]
    public void PreferenceProfileParseRefusesEmptyMalformedOtherVersionAndBadDisplay(string json, Type type, string message)
        => Assert.StartsWith(message, Assert.Throws(type, () => RdpPreferenceProfile.Parse(json)).Message);

    [Fact]
    public void SessionConnectsResizesAndDisconnectsWithDiagnostics()
    {
        var state = new RdpNativeSessionState();
        var diagnostics = new RdpSessionDiagnostics();
        // Every callback carries the generation from BeginConnect, so callbacks from an earlier
        // attempt can be ignored.
        var generation = state.BeginConnect();
        diagnostics.Record(RdpDiagnosticEventKind.ConnectionRequested, generation);
        Assert.True(state.OnConnecting(generation) && state.OnConnected(generation) && state.OnLoginComplete(generation));
        diagnostics.Record(RdpDiagnosticEventKind.ResizeApplied, generation, display: new(1920, 1080, 100));
        // 1920 was accepted but 1921 is refused for a resize entry.
        Assert.Throws<ArgumentException>(() =>
            diagnostics.Record(RdpDiagnosticEventKind.ResizeApplied, generation, display: new(1921, 1080, 100)));
        Assert.True(state.RequestDisconnect());
        // A disconnect for the previous generation is ignored and changes nothing.
        Assert.False(state.OnDisconnected(generation - 1, 1));
        Assert.True(state.OnDisconnected(generation, 2));
        diagnostics.Record(RdpDiagnosticEventKind.Disconnected, generation, 2);
        Assert.Equal((RdpNativeSessionPhase.Disconnected, 2), (state.Phase, state.DisconnectReason));

        // The export takes two version values and an architecture and writes the entries in the
        // order they were recorded.
        var export = JsonDocument.Parse(diagnostics.Export(new(10, 0), new(10, 0, 26100), Architecture.X64)).RootElement;
        Assert.Equal(["ConnectionRequested", "ResizeApplied", "Disconnected"],
            export.GetProperty("Entries").EnumerateArray().Select(e => e.GetProperty("Kind").GetString()));

        // A fatal error wins: the later disconnect keeps its reason but not its phase.
        var second = state.BeginConnect();
        // After a fatal error, a disconnect still records reason 3, but the phase stays Failed and
        // FatalError stays 7.
        Assert.True(state.OnFatalError(second, 7) && state.OnDisconnected(second, 3));
        Assert.Equal((RdpNativeSessionPhase.Failed, 7, 3), (state.Phase, state.FatalError, state.DisconnectReason));
        state.Dispose();
        // Once disposed, the state accepts no further callbacks, even for the current generation.
        Assert.False(state.OnConnecting(second));
    }

    [Fact]
    public void DiagnosticsKeepTheNewestEntriesAndCountTheDropped()
    {
        var diagnostics = new RdpSessionDiagnostics();
        // MaximumEntries + 1 records, generations 0 through MaximumEntries, overflow by one.
        // Generation 0 is dropped, so the oldest kept entry is generation 1.
        for (var i = 0; i <= RdpSessionDiagnostics.MaximumEntries; i++)
            diagnostics.Record(RdpDiagnosticEventKind.Connecting, i);
        Assert.Equal((1, 1L), (diagnostics.DroppedCount, diagnostics.Snapshot()[0].Generation));
    }

    [Theory]
    [InlineData(" ", 3389, "admin", 1280u, 800u)]
    [InlineData("desk.example", 3389, "admin\nauthentication level:i:0", 1280u, 800u)]
    [InlineData("desk.example", 3389, "", 1280u, 800u)]
    [InlineData("desk.example", 0, "admin", 1280u, 800u)]
    [InlineData("desk.example", 3389, "admin", 199u, 800u)]
    public void OptionsRefuseBadAddressUserPortAndSize(string address, int port, string user, uint width, uint height)
        => Assert.ThrowsAny<ArgumentException>(() => new RdpConnectionOptions(address, port, user, width, height).Validate());

    [Fact]
    public void LauncherFileNamesTargetUserAndSizeButNoPassword()
    {
        // The file carries address, user, size and redirection settings, but never a password
        // line. Lines end with CRLF, so the split leaves a final empty entry.
        var text = WindowsRdpLauncher.CreateRdpFile(new("desk.example", 3390, "admin", 1280, 800) { RedirectClipboard = true });
        Assert.Equal(["full address:s:desk.example:3390", "username:s:admin", "screen mode id:i:1", "desktopwidth:i:1280",
            "desktopheight:i:800", "redirectclipboard:i:1", "audiomode:i:2", "authentication level:i:2", ""], text.Split("\r\n"));
        // An IPv6 address is bracketed before the port is appended.
        Assert.StartsWith("full address:s:[::1]:3389\r\n",
            WindowsRdpLauncher.CreateRdpFile(new("::1", 3389, "admin", 1280, 800) { FullScreen = true }));
    }
}
