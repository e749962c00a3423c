namespace Dravonor.Core;

/// <summary>
/// A single host's batch state.
/// </summary>
public sealed record BatchProgress(Guid HostId, BatchHostState State, CommandResult? Result = null)
{
    /// <summary>
    /// Carries the terminal outcome across queued and live states.
    /// </summary>
    public BatchProgress PreservePreviousResult(BatchProgress? previous) =>
        Result is null && previous?.HostId == HostId ? this with { Result = previous.Result } : this;

    /// <summary>
    /// PreservePreviousResult copies only Result from the previous entry, so PartialOutput stays
    /// whatever this instance holds.
    /// </summary>
    public CommandOutputSnapshot? PartialOutput { get; init; }
}
