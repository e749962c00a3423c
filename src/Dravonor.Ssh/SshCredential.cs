/*
 * Checks that stored credentials can be used. Validate runs the credential's own checks, limits
 * passwords to 16,384 characters, and proves a private key can be read by opening it and then
 * disposing it. OpenPrivateKey encodes the key text as UTF-8, parses it with the passphrase when
 * one is set, and zeroes the byte copy whether or not parsing succeeds.
 */
using Dravonor.Core;
using Renci.SshNet;
using System.Security.Cryptography;
using System.Text;

namespace Dravonor.Ssh;

/// <summary>Validates key material without exposing parsing details to callers.</summary>
public static class SshCredential
{
    public static void Validate(Credential credential)
    {
        credential.Validate();
        if (credential.Kind == CredentialKind.Password && credential.Password.Length > 16384)
            throw new ArgumentException(
                "New or edited passwords must contain at most 16,384 characters.");
        if (credential.Kind == CredentialKind.PrivateKey) OpenPrivateKey(credential).Dispose();
    }

    internal static PrivateKeyFile OpenPrivateKey(Credential credential)
    {
        credential.Validate();
        var bytes = Encoding.UTF8.GetBytes(credential.PrivateKey);
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            // A null or empty passphrase uses the constructor without a passphrase.
            return string.IsNullOrEmpty(credential.Passphrase)
                ? new(stream)
                : new(stream, credential.Passphrase);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            // The original exception is not attached, so parser messages do not reach callers.
            throw new ArgumentException("The private key could not be read. Check its format and passphrase.");
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
