/*
 * Declares combinable direction flags; None is zero, so Left | Up equals 5.
 */
namespace Dravonor.Core;

[Flags]
public enum TerminalLineArms
{
    None,
    Left = 1,
    Right = 2,
    Up = 4,
    Down = 8,
}
