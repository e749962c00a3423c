/*
 * Builds the credential options offered for a host over a given protocol, and finds an earlier
 * selection in a rebuilt list.
 */
namespace Dravonor.Core;

public sealed record HostCredentialChoice(
    HostCredentialChoiceKind Kind,
    Guid? CredentialId = null,
    string Label = "")
{
    public override string ToString() => Label;
}

public static class HostCredentialChoices
{
    public static HostCredentialChoice[] Create(
        ConnectionProtocol protocol,
        IEnumerable<Credential> credentials)
    {
        // Rejects protocol values cast from integers that do not name a defined member.
        if (!Enum.IsDefined(protocol))
        {
            throw new ArgumentException("Unsupported connection protocol.", nameof(protocol));
        }

        // The fixed entries always come first, ahead of any saved credentials.
        var choices = new List<HostCredentialChoice>
        {
            new(HostCredentialChoiceKind.None, null, protocol == ConnectionProtocol.Rdp
                ? "None — ask for a password"
                : "None — SSH authentication prompts only"),
            new(HostCredentialChoiceKind.NewPassword, null, "+ New password"),
        };
        if (protocol == ConnectionProtocol.Ssh)
        {
            choices.Add(new(HostCredentialChoiceKind.NewPrivateKey, null, "+ New private key"));
        }

        // Only password credentials are listed unless the protocol is SSH. The list is sorted by
        // name, then by id, so the order is the same every time.
        choices.AddRange(credentials
            .Where(credential => protocol == ConnectionProtocol.Ssh || credential.Kind == CredentialKind.Password)
            .OrderBy(credential => credential.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(credential => credential.Id)
            .Select(credential => new HostCredentialChoice(
                HostCredentialChoiceKind.Saved,
                credential.Id,
                $"{credential.Name} · {credential.Kind} [{credential.Id.ToString()[..8]}]")));
        return choices.ToArray();
    }

    /// <summary>
    /// Matches on kind and credential id but not on label, so a renamed credential is still found.
    /// Returns -1 when there is no match.
    /// </summary>
    public static int Find(HostCredentialChoice[] choices, HostCredentialChoice selection) =>
        Array.FindIndex(choices, candidate => candidate.Kind == selection.Kind
            && candidate.CredentialId == selection.CredentialId);
}
