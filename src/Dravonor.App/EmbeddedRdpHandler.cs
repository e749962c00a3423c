using Dravonor.Rdp;
#if WINDOWS
using Dravonor.Rdp.Windows;
#endif
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
#if WINDOWS
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using WinRT.Interop;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Window = Microsoft.UI.Xaml.Window;
#endif

namespace Dravonor.App;

/// <summary>
/// Holds one connection's settings and single-use secrets; the password and the connection check
/// are each handed out once and then cleared.
/// </summary>
internal sealed class EmbeddedRdpView : View, IDisposable
{
    string? password;
    Func<bool>? connectionCurrent;
    internal RdpConnectionOptions Options { get; }
    internal Func<bool> MayShow { get; }
    internal bool Retired { get; private set; }
    internal bool IsStopped { get; private set; }
    internal string DisplayDetails { get; set; } = "The desktop has not been positioned yet.";
    internal event Action? Stopped;
    internal event Action<string>? StatusChanged;
    internal EmbeddedRdpView(RdpConnectionOptions options, string password, Func<bool> mayShow, Func<bool> connectionCurrent)
    { Options = options; this.password = password; MayShow = mayShow; this.connectionCurrent = connectionCurrent; }
    /// <summary>
    /// Consumes the check so it runs at most once; a second call, or a call after Dispose, returns
    /// false.
    /// </summary>
    internal bool ValidateConnection() { var check = connectionCurrent; connectionCurrent = null; return check?.Invoke() == true; }
    internal string? TakePassword() { var value = password; password = null; return value; }
    internal void Report(string text) => StatusChanged?.Invoke(text);
    /// <summary>
    /// Reports and raises Stopped only on the first stop, and never after the view has been
    /// retired.
    /// </summary>
    internal void MarkStopped(string text)
    { if (Retired || IsStopped) return; IsStopped = true; Report(text); Stopped?.Invoke(); }
    internal void Hide()
    {
#if WINDOWS
        if (Handler is EmbeddedRdpHandler handler) handler.Hide();
#endif
    }
    internal void FocusDesktop()
    {
#if WINDOWS
        if (Handler is EmbeddedRdpHandler handler) handler.FocusDesktop();
#endif
    }
    public void Dispose()
    { if (Retired) return; Retired = true; password = null; connectionCurrent = null;
#if WINDOWS
        if (Handler is EmbeddedRdpHandler handler) handler.Retire();
#endif
    }
}

#if WINDOWS
/// <summary>
/// Drives the native RDP child window from a 100 ms timer; every pass re-checks retirement because
/// native calls can re-enter and retire the handler midway.
/// </summary>
internal sealed class EmbeddedRdpHandler : ViewHandler<EmbeddedRdpView, Grid>
{
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    RdpChildWindowHost? host;
    IDisposable? subscription;
    Window? window;
    bool attempted, connectionStarted, retired, focusRequested, loggedIn;
    DeferredNativeWork? nativeWork;
    readonly RdpDisplayResizeQueue resizeQueue = new();
    string resizeDetails = "No remote resize requested yet.";
    string remoteSizeDetails = "No remote size event received yet.";
    public EmbeddedRdpHandler() : base(ViewMapper) { }
    protected override Grid CreatePlatformView() => new();
    protected override void ConnectHandler(Grid platformView)
    { base.ConnectHandler(platformView); var queue = platformView.DispatcherQueue;
        // Work is queued on the view's dispatcher; ReleaseNativeHost runs only after that queue
        // drains, so a pending Update never touches a disposed host.
        nativeWork = new DeferredNativeWork(action => queue.TryEnqueue(() => action()), Update, ReleaseNativeHost);
        platformView.Loaded += Loaded; platformView.Unloaded += Unloaded; timer.Tick += Tick; }
    void Loaded(object sender, RoutedEventArgs args) { timer.Start(); RequestUpdate(); }
    void Unloaded(object sender, RoutedEventArgs args)
    { timer.Stop();
        Hide(); }
    void Tick(object? sender, object args) => RequestUpdate();
    void RequestUpdate()
    { if (!retired && nativeWork?.Request() == false) Stop("Embedded RDP dispatcher unavailable. Reconnect to retry."); }
    internal void Hide()
    { resizeQueue.Cancel();
        try { host?.SetVisible(false); }
        catch (Exception) { Stop("Embedded RDP window unavailable. Reconnect to retry."); } }
    internal void FocusDesktop() { if (!retired) { focusRequested = true; RequestUpdate(); } }
    void Update()
    {
        if (retired) return;
        if (VirtualView.Retired) { Retire(); return; }
        try
        {
            if (!CanShow()) { Hide(); return; }
            if (window is null)
            {
                window = VirtualView.Window?.Handler?.PlatformView as Window;
                if (window is null) return;
            }
            if (host is null)
            {
                // Host creation is tried once; if it failed, later ticks do nothing rather than
                // creating native windows again.
                if (attempted) return;
                attempted = true;
                host = new RdpChildWindowHost(WindowNative.GetWindowHandle(window));
                // Creating the native window can pump messages, so the view may have been retired
                // before the event subscription is made.
                if (retired || VirtualView.Retired) return;
                subscription = host.NativeControl.Subscribe(OnNativeEvent);
            }
            if (retired || VirtualView.Retired) return;
            if (!connectionStarted)
            {
                if (!CanShow()) { Hide(); return; }
                PositionHost();
                if (retired || VirtualView.Retired || !CanShow()) { Hide(); return; }
                var measured = host.ReadPresentation();
                // Initial size comes from the measured control in physical pixels, with DPI as 96
                // times the scale, e.g. 1.5 gives 144.
                var initialSize = RdpDisplaySize.FromViewport(
                    measured.ControlWidth, measured.ControlHeight,
                    (int)Math.Round(96 * PlatformView.XamlRoot.RasterizationScale));
                // An unusable size leaves the connection unstarted, so a later tick retries once
                // layout is valid.
                if (initialSize is not { } validInitial) return;
                // The session is never requested smaller than 640 × 480, even in a tiny viewport.
                var options = VirtualView.Options with
                {
                    Width = Math.Max(640, validInitial.Width),
                    Height = Math.Max(480, validInitial.Height)
                };
                if (!VirtualView.ValidateConnection())
                    throw new OperationCanceledException("Connection settings changed.");
                // Set before the password is taken, so a failure after this point cannot start a
                // second connection attempt with a cleared credential.
                connectionStarted = true;
                var secret = VirtualView.TakePassword() ??
                    throw new InvalidOperationException("Credential is no longer available.");
                try { host.NativeControl.ConfigureAndConnect(options, 0, true, secret); }
                finally { secret = null; }
            }
            if (retired || VirtualView.Retired) return;
            if (!CanShow()) { Hide(); return; }
            PositionHost();
            var scale = PlatformView.XamlRoot.RasterizationScale;
            if (retired || VirtualView.Retired) return;
            if (!CanShow()) { Hide(); return; }
            host.SetVisible(true);
            if (retired || VirtualView.Retired) return;
            var display = host.ReadPresentation();
            ResizeDesktop(display, scale);
            if (retired || VirtualView.Retired) return;
            if (!CanShow()) { Hide(); return; }
            VirtualView.DisplayDetails =
                $"Viewport: {PlatformView.ActualWidth:F0} × {PlatformView.ActualHeight:F0} logical pixels; scale {scale:F2}.\n" +
                $"Host: {display.HostWidth} × {display.HostHeight}; visible: {display.HostVisible}.\n" +
                $"RDP control: {display.ControlWidth} × {display.ControlHeight}; visible: {display.ControlVisible}.\n" +
                $"First child in sibling order: {display.FirstSibling}; opaque layered host: {display.OpaqueLayered}.\n" + resizeDetails + "\n" + remoteSizeDetails + "\n" +
                "Snapshot taken before opening this dialog; login does not establish desktop rendering.";
            // Focus is moved only once the host is visible and positioned; the request stays
            // pending until then.
            if (focusRequested && !retired && !VirtualView.Retired && CanShow()) { focusRequested = false; host.Focus(); }
        }
        catch (Exception exception)
        {
            Stop($"Embedded RDP failed · {host?.LastStage.ToString() ?? "Host activation"} · {exception.GetType().Name} · 0x{exception.HResult:X8}. Reconnect to retry.");
        }
    }
    /// <summary>
    /// The native window draws above XAML, so it is hidden while any popup is open or the window is
    /// not visible.
    /// </summary>
    bool CanShow() => PlatformView.IsLoaded && PlatformView.XamlRoot is
    { IsHostVisible: true } && VirtualView.MayShow() &&
    VisualTreeHelper.GetOpenPopupsForXamlRoot(PlatformView.XamlRoot).Count == 0;
    void OnNativeEvent(RdpControlEvent value)
    {
        if (retired || VirtualView.Retired) return;
        if (value.Kind is RdpControlEventKind.Disconnected or RdpControlEventKind.FatalError)
        { Stop(value.Kind == RdpControlEventKind.Disconnected
            ? $"Disconnected · code {value.Code}" : $"Connection failed · code {value.Code}"); return; }
        if (value.Kind == RdpControlEventKind.LoginComplete) loggedIn = true;
        if (value.Kind == RdpControlEventKind.RemoteDesktopSizeChanged)
            remoteSizeDetails = $"Remote size event: {value.Width} × {value.Height} pixels (does not acknowledge DPI).";
        string? status = value.Kind switch { RdpControlEventKind.Connecting => "Connecting…",
            RdpControlEventKind.Connected => "Transport connected · waiting for login",
            RdpControlEventKind.LoginComplete => "Logged in · automatic desktop size", _ => null };
        if (status is not null) VirtualView.Report(status);
    }
    void PositionHost()
    {
        // XAML coordinates are logical; the child window needs physical pixels, so both origin and
        // size are multiplied by the rasterization scale.
        var point = PlatformView.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(0, 0));
        double scale = PlatformView.XamlRoot.RasterizationScale;
        host!.SetBounds((int)Math.Round(point.X * scale), (int)Math.Round(point.Y * scale),
            Math.Max(0, (int)Math.Round(PlatformView.ActualWidth * scale)),
            Math.Max(0, (int)Math.Round(PlatformView.ActualHeight * scale)));
    }
    void ResizeDesktop(RdpWindowPresentation display, double scale)
    {
        // Resizing before login is not attempted; the initial size from ConfigureAndConnect
        // applies until then.
        if (!loggedIn) return;
        var size = RdpDisplaySize.FromViewport(
            display.ControlWidth, display.ControlHeight, (int)Math.Round(96 * scale));
        if (size is null) { resizeQueue.Cancel(); return; }
        var now = DateTimeOffset.UtcNow;
        resizeQueue.Schedule(1, size, now);
        // The queue debounces sizes and returns one only when it is due, so a drag does not send a
        // request every tick.
        if (resizeQueue.TakeDue(now, 1, loggedIn) is not { } due) return;
        try
        {
            host!.NativeControl.RequestDisplay(due);
            resizeDetails = $"Remote resize requested: {due.Width} × {due.Height} pixels, {due.DesktopScaleFactor}% scale (not acknowledged).";
        }
        catch (Exception exception)
        {
            // After one failure dynamic resize is switched off and the remote resolution is kept.
            resizeQueue.Suppress(1);
            if (retired || VirtualView.Retired) return;
            resizeDetails = $"Dynamic resize unavailable: {exception.GetType().Name} · 0x{exception.HResult:X8}. Retaining remote resolution.";
            VirtualView.Report("Logged in · dynamic resize unavailable; retaining remote resolution");
        }
    }
    void Stop(string message)
    {
        // Retire first so MarkStopped's listeners cannot see or trigger further native work.
        if (retired) return; Retire(); VirtualView.MarkStopped(message);
    }
    internal void Retire()
    {
        if (retired) return; retired = true;
        loggedIn = false;
        resizeQueue.Cancel();
        // Retire managed observers and the dispatch closure first;
        // the native target is released only after its queue drains.
        timer.Stop(); window = null; VirtualView.TakePassword();
        // Hiding is best effort; the window may already be gone, and retirement must still
        // complete.
        try { host?.SetVisible(false); } catch { }
        nativeWork?.Retire();
    }
    void ReleaseNativeHost()
    { try { subscription?.Dispose(); } catch { } subscription = null;
        try { host?.Dispose(); } catch { } host = null; }
    protected override void DisconnectHandler(Grid platformView)
    { Retire(); platformView.Loaded -= Loaded; platformView.Unloaded -= Unloaded; timer.Tick -= Tick; window = null; base.DisconnectHandler(platformView); }
}
#endif
