/*
 * Adds a streaming run that passes output chunks to a callback and still returns a command result.
 */
namespace Dravonor.Core;

public interface IStreamingCommandRunner : ICommandRunner
{
    Task<CommandResult> RunStreamingAsync(
        Host host,
        Credential? credential,
        string command,
        CancellationToken ct,
        Action<CommandOutputChunk> output);
}
