/*
 * Declares three macro step kinds: command, delay, and waiting for output.
 */
namespace Dravonor.Core;

public enum MacroStepKind
{
    Command,
    Delay,
    WaitForOutput
}
