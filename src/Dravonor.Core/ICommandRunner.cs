/*
 * Declares one cancellable operation that runs a command on a host, with an optional credential.
 */
namespace Dravonor.Core;

public interface ICommandRunner
{
    Task<CommandResult> RunAsync(Host host, Credential? credential, string command, CancellationToken ct);
}
