namespace Dravonor.Core;

/// <summary>
/// One step of a macro sequence: a command (no delay), a delay (empty command), or an output wait
/// whose Command is the literal to wait for and whose delay is the timeout.
/// </summary>
public sealed record MacroStep(MacroStepKind Kind, string Command, int DelayMilliseconds);
