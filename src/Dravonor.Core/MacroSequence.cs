/*
 * Checks a sequence's step list against fixed limits before it is resolved or run. A single
 * in-order pass validates each step by kind and keeps running totals of command characters and
 * delay milliseconds. The two totals are compared with their caps only after the loop. The class
 * holds no state: the method either returns or throws an ArgumentException naming the steps
 * parameter.
 */
namespace Dravonor.Core;

public static class MacroSequence
{
    public const int MaximumSteps = 64;
    public const int MaximumCommandCharacters = 32_768;
    public const int MaximumPayloadCharacters = 65_536;
    public const int MaximumStepDelayMilliseconds = 30_000;
    public const int MaximumTotalDelayMilliseconds = 120_000;

    public static void ValidateSteps(IReadOnlyList<MacroStep> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);
        // Empty lists and lists longer than 64 steps are rejected before any step is examined.
        if (steps.Count is < 1 or > MaximumSteps) throw new ArgumentException("A sequence requires between 1 and 64 steps.", nameof(steps));

        var payload = 0;
        var totalDelay = 0;
        // Holds the kind of the step checked just before, so an output wait can require a command
        // directly ahead of it; it is null for the first step, so a sequence cannot start with a
        // wait.
        MacroStepKind? previous = null;
        foreach (var step in steps)
        {
            // Enum.IsDefined rejects integer values cast to the enum, so any defined kind other
            // than Command and WaitForOutput reaches the default branch and is checked as a delay.
            if (step is null || !Enum.IsDefined(step.Kind)) throw new ArgumentException("Each sequence step must be a command, delay or output wait.", nameof(steps));
            switch (step.Kind)
            {
                case MacroStepKind.Command:
                    if (string.IsNullOrWhiteSpace(step.Command) ||
                        step.Command.Length > MaximumCommandCharacters ||
                        step.Command.Contains('\0') ||
                        step.DelayMilliseconds != 0)
                        throw new ArgumentException("Command steps require 1 to 32,768 characters without NUL and no delay value.", nameof(steps));
                    // Each command adds one extra character for the Enter sent after it, so two
                    // 10-character commands add 22 to the payload.
                    payload += step.Command.Length + 1;
                    break;
                case MacroStepKind.WaitForOutput:
                    if (previous != MacroStepKind.Command ||
                        string.IsNullOrEmpty(step.Command) ||
                        step.Command.Length > 256 ||
                        step.Command.Any(char.IsControl) ||
                        step.DelayMilliseconds is < 1 or > MaximumStepDelayMilliseconds)
                        throw new ArgumentException("Output waits must immediately follow a command, match 1–256 literal characters without controls, and time out within 1–30,000 milliseconds.", nameof(steps));
                    // A wait's value is its timeout, and it draws on the same total budget as
                    // plain delays.
                    totalDelay += step.DelayMilliseconds;
                    break;
                default:
                    // Delay steps must carry exactly an empty command; a null command also fails
                    // this comparison.
                    if (step.Command != "" || step.DelayMilliseconds is < 1 or > MaximumStepDelayMilliseconds)
                        throw new ArgumentException("Delay steps require 1 to 30,000 milliseconds and no command.", nameof(steps));
                    totalDelay += step.DelayMilliseconds;
                    break;
            }
            previous = step.Kind;
        }

        // Totals are checked for the whole sequence: two 32,768-character commands each pass alone
        // but sum to 65,538 and fail here.
        if (payload > MaximumPayloadCharacters)
            throw new ArgumentException("Sequence commands including Enter exceed 65,536 characters.", nameof(steps));
        if (totalDelay > MaximumTotalDelayMilliseconds)
            throw new ArgumentException("Sequence delays and wait timeouts exceed 120,000 milliseconds in total.", nameof(steps));
    }
}
