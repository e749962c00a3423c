/*
 * Declares eight terminal connection states, from Created through ExitedUnexpectedly.
 */
namespace Dravonor.Core;

public enum TerminalConnectionState
{
    Created,
    Connecting,
    Connected,
    Disconnected,
    Failed,
    Closed,
    Stopped,
    ExitedUnexpectedly
}
