/*
 * Declares host credential choices: none, new password, new private key, or saved.
 */
namespace Dravonor.Core;

public enum HostCredentialChoiceKind
{
    None,
    NewPassword,
    NewPrivateKey,
    Saved
}
