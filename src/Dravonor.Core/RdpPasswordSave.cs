/*
 * Returns a copy of the workspace in which a new password credential is added and linked to an RDP
 * host that had none. The host must still equal expectedHost by record equality, so any edit since
 * it was read is refused. Both inputs and the result are validated.
 */
namespace Dravonor.Core;

public static class RdpPasswordSave
{
    public static Workspace Apply(Workspace workspace, Host expectedHost, Credential password)
    {
        if (expectedHost.Protocol != ConnectionProtocol.Rdp || expectedHost.CredentialId is not null ||
            !workspace.Hosts.Any(host => host == expectedHost))
            throw new ArgumentException("The RDP host changed or already has a credential. Review its settings again.");
        password.Validate();
        if (password.Kind != CredentialKind.Password || workspace.Credentials.Any(item => item.Id == password.Id))
            throw new ArgumentException("Save a new password credential without replacing an existing credential.");
        var updated = workspace with
        {
            Hosts = workspace.Hosts.Select(host => host.Id == expectedHost.Id
                ? host with { CredentialId = password.Id } : host).ToArray(),
            Credentials = [.. workspace.Credentials, password]
        };
        updated.Validate();
        return updated;
    }
}
