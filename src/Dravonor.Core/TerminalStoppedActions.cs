/*
 * Turns a key press into an action only while the connection is stopped or has exited
 * unexpectedly.
 */
namespace Dravonor.Core;

public static class TerminalStoppedActions
{
    public static bool IsStopped(TerminalConnectionState state)
        => state is TerminalConnectionState.Stopped or TerminalConnectionState.ExitedUnexpectedly;

    public static TerminalStoppedAction Resolve(
        TerminalConnectionState state,
        int key,
        bool control = false,
        bool shift = false,
        bool alt = false,
        bool repeat = false)
    {
        // Any modifier or auto-repeat yields None, so only an unmodified first press acts.
        if (!IsStopped(state) || control || shift || alt || repeat) return TerminalStoppedAction.None;
        // Only these three key codes map to actions; every other key gives None.
        return key switch
        {
            0x0D => TerminalStoppedAction.Close,
            0x52 => TerminalStoppedAction.Reconnect,
            0x53 => TerminalStoppedAction.Save,
            _ => TerminalStoppedAction.None,
        };
    }
}
