/*
 * Declares four mouse tracking levels, from Off through Any.
 */
namespace Dravonor.Core;

public enum TerminalMouseTracking
{
    Off,
    Buttons,
    Drag,
    Any
}
