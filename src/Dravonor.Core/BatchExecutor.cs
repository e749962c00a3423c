namespace Dravonor.Core;

/// <summary>
/// Runs one command on the selected SSH hosts, a bounded number at a time. A host that fails gets a
/// result without an exit code; only the caller's cancellation stops the whole batch.
/// </summary>
public sealed class BatchExecutor(ICommandRunner runner)
{
    public async Task<CommandResult[]> RunAsync(Workspace workspace, IEnumerable<Guid> hostIds, string command,
        int maxParallel, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(hostIds);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxParallel, 1);
        // The selection can still hold a host that was since deleted or edited to RDP.
        var hosts = hostIds.Distinct()
            .Select(id => workspace.Hosts.FirstOrDefault(host => host.Id == id))
            .OfType<Host>()
            .Where(host => host.Protocol == ConnectionProtocol.Ssh)
            .ToArray();
        using var gate = new SemaphoreSlim(maxParallel);
        return await Task.WhenAll(hosts.Select(async host =>
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var credential = workspace.Credentials.FirstOrDefault(item => item.Id == host.CredentialId);
                return await runner.RunAsync(host, credential, command, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                return new CommandResult(host.Id, null, "", ex.Message);
            }
            finally { gate.Release(); }
        })).ConfigureAwait(false);
    }
}
