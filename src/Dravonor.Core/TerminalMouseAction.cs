/*
 * Declares four terminal mouse events: press, release, move, and wheel.
 */
namespace Dravonor.Core;

public enum TerminalMouseAction
{
    Press,
    Release,
    Move,
    Wheel
}
