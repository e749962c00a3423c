namespace Dravonor.Rdp;

/// <summary>
/// Lifecycle states of the native session, from idle through connection and login to teardown.
/// </summary>
public enum RdpNativeSessionPhase
{
    Idle,
    ConnectionRequested,
    Connecting,
    TransportConnected,
    LoggedIn,
    DisconnectRequested,
    Disconnected,
    Failed,
    Closing,
    Disposed
}
