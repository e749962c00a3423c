/*
 * Moves one RDP session through its phases and numbers each attempt with a generation that
 * callbacks must present. BeginConnect opens a new generation. The On methods advance the phase
 * only when their generation is current and the phase allows it, and otherwise return false.
 * BeginClose retires the generation again.
 */
namespace Dravonor.Rdp;

/// <summary>
/// Tracks the lifecycle phases of one native RDP session.  Callbacks that carry
/// a generation other than the current one are ignored.
/// </summary>
public sealed class RdpNativeSessionState : IDisposable
{
    public long Generation { get; private set; }
    public RdpNativeSessionPhase Phase { get; private set; }
    public int? DisconnectReason { get; private set; }
    public int? FatalError { get; private set; }

    public long BeginConnect()
    {
        var idle = Phase is RdpNativeSessionPhase.Idle
            or RdpNativeSessionPhase.Disconnected or RdpNativeSessionPhase.Failed;
        if (!idle)
            throw new InvalidOperationException(
                "The previous RDP attempt must finish before another begins.");
        // Checked arithmetic throws on overflow rather than wrapping; starting from zero, the
        // first attempt gets generation 1.
        Generation = checked(Generation + 1);
        DisconnectReason = null;
        FatalError = null;
        Phase = RdpNativeSessionPhase.ConnectionRequested;
        return Generation;
    }

    public bool OnConnecting(long generation)
    {
        if (generation != Generation ||
            Phase != RdpNativeSessionPhase.ConnectionRequested)
            return false;
        Phase = RdpNativeSessionPhase.Connecting;
        return true;
    }

    public bool OnConnected(long generation)
    {
        // A connected callback is accepted straight from ConnectionRequested, so Connecting may be
        // skipped.
        if (generation != Generation ||
            Phase is not (RdpNativeSessionPhase.ConnectionRequested
                or RdpNativeSessionPhase.Connecting))
            return false;
        Phase = RdpNativeSessionPhase.TransportConnected;
        return true;
    }

    public bool OnLoginComplete(long generation)
    {
        if (generation != Generation ||
            Phase is not (RdpNativeSessionPhase.ConnectionRequested
                or RdpNativeSessionPhase.Connecting
                or RdpNativeSessionPhase.TransportConnected))
            return false;
        Phase = RdpNativeSessionPhase.LoggedIn;
        return true;
    }

    public bool RequestDisconnect()
    {
        // There is no generation check here, so it acts on whatever attempt is current; a second
        // request returns false because DisconnectRequested is not listed.
        if (Phase is not (RdpNativeSessionPhase.ConnectionRequested
            or RdpNativeSessionPhase.Connecting
            or RdpNativeSessionPhase.TransportConnected
            or RdpNativeSessionPhase.LoggedIn))
            return false;
        Phase = RdpNativeSessionPhase.DisconnectRequested;
        return true;
    }

    public bool OnDisconnected(long generation, int reason)
    {
        if (generation != Generation ||
            Phase is not (RdpNativeSessionPhase.ConnectionRequested
                or RdpNativeSessionPhase.Connecting
                or RdpNativeSessionPhase.TransportConnected
                or RdpNativeSessionPhase.LoggedIn
                or RdpNativeSessionPhase.DisconnectRequested
                or RdpNativeSessionPhase.Failed))
            return false;
        DisconnectReason = reason;
        // A disconnect after a failure records its reason but leaves Phase at Failed, so the
        // failure stays visible.
        if (Phase != RdpNativeSessionPhase.Failed)
            Phase = RdpNativeSessionPhase.Disconnected;
        return true;
    }

    public bool OnFatalError(long generation, int code)
    {
        // Failed is excluded, so only the first fatal code of an attempt is kept.
        if (generation != Generation ||
            Phase is not (RdpNativeSessionPhase.ConnectionRequested
                or RdpNativeSessionPhase.Connecting
                or RdpNativeSessionPhase.TransportConnected
                or RdpNativeSessionPhase.LoggedIn
                or RdpNativeSessionPhase.DisconnectRequested))
            return false;
        FatalError = code;
        Phase = RdpNativeSessionPhase.Failed;
        return true;
    }

    public void BeginClose()
    {
        if (Phase is RdpNativeSessionPhase.Closing or RdpNativeSessionPhase.Disposed)
            return;
        // Bumping the generation makes every later callback for the closing attempt fail its
        // generation check.
        Generation = checked(Generation + 1);
        // Closing is not an idle phase, so BeginConnect throws from here on.
        Phase = RdpNativeSessionPhase.Closing;
    }

    public void Dispose()
    {
        // BeginClose runs first so the generation is retired even when disposing from an active
        // phase; once Disposed, further BeginClose calls return early.
        BeginClose();
        Phase = RdpNativeSessionPhase.Disposed;
    }
}
