/*
 * Declares two credential kinds: a password or a private key.
 */
namespace Dravonor.Core;

public enum CredentialKind
{
    Password,
    PrivateKey
}
