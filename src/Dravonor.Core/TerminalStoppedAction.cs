/*
 * Declares four stopped-terminal actions: none, reconnect, close, and save.
 */
namespace Dravonor.Core;

public enum TerminalStoppedAction
{
    None,
    Reconnect,
    Close,
    Save,
}
