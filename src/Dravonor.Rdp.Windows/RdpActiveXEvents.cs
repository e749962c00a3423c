using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Dravonor.Rdp.Windows;

/// <summary>
/// Sink on the RDP ActiveX control's event connection point. The control raises its events on
/// its owning STA thread; each one the viewer uses is passed on as an <see cref="RdpControlEvent"/>.
/// </summary>
internal sealed class RdpActiveXEvents : IMsTscAxEvents, IDisposable
{
    private readonly Action<RdpControlEvent> observer;
    private AxHost.ConnectionPointCookie? cookie;

    private RdpActiveXEvents(Action<RdpControlEvent> observer) => this.observer = observer;

    /// <summary>Advises a new sink on <paramref name="automation"/>; call on the control's STA thread.</summary>
    internal static RdpActiveXEvents Attach(object automation, Action<RdpControlEvent> observer)
    {
        ArgumentNullException.ThrowIfNull(automation);
        ArgumentNullException.ThrowIfNull(observer);
        var events = new RdpActiveXEvents(observer);
        events.cookie = new AxHost.ConnectionPointCookie(automation, events, typeof(IMsTscAxEvents));
        return events;
    }

    public void OnConnecting() => observer(new(RdpControlEventKind.Connecting));

    public void OnConnected() => observer(new(RdpControlEventKind.Connected));

    public void OnLoginComplete() => observer(new(RdpControlEventKind.LoginComplete));

    public void OnDisconnected(int discReason) => observer(new(RdpControlEventKind.Disconnected, discReason));

    public void OnFatalError(int errorCode) => observer(new(RdpControlEventKind.FatalError, errorCode));

    public void OnRemoteDesktopSizeChange(int width, int height) =>
        observer(new(RdpControlEventKind.RemoteDesktopSizeChanged, null, width, height));

    /// <summary>Unadvises the sink; a repeated call does nothing.</summary>
    public void Dispose()
    {
        var current = cookie;
        cookie = null;
        current?.Disconnect();
    }
}

/// <summary>
/// The control's outgoing dispinterface. Only the events passed on are declared; the control
/// ignores the unknown-member reply for the others. Public so COM can see it.
/// </summary>
[ComVisible(true), Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IMsTscAxEvents
{
    [DispId(1)] void OnConnecting();

    [DispId(2)] void OnConnected();

    [DispId(3)] void OnLoginComplete();

    [DispId(4)] void OnDisconnected(int discReason);

    [DispId(10)] void OnFatalError(int errorCode);

    [DispId(12)] void OnRemoteDesktopSizeChange(int width, int height);
}
