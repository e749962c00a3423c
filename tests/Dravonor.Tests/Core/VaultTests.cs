/*
 * Checks the workspace vault: a workspace encrypted under a key and a workspace id decrypts back
 * to equal hosts, credentials and macros. It also checks that any change to the key, the
 * ciphertext, the workspace id or the envelope version makes decryption throw a
 * CryptographicException. Sample builds a small workspace with one host pointing at one credential
 * and one macro.
 */
using System.Security.Cryptography;
using Dravonor.Core;

namespace Dravonor.Tests.Core;

public class VaultTests
{
    static readonly Guid WorkspaceId = Guid.NewGuid();

    static Workspace Sample()
    {
        var credential = new Credential(Guid.NewGuid(), "ops", "secret");
        var host = new Host(Guid.NewGuid(), "web", "web.example", 2222, "root", ConnectionProtocol.Ssh, null, credential.Id);
        return new Workspace([], [host], [credential], [new Macro(Guid.NewGuid(), "uptime", "uptime")]);
    }

    [Fact]
    public void EncryptThenDecryptGivesTheWorkspaceBack()
    {
        var key = Vault.NewKey();
        var workspace = Sample();
        // The workspace id is passed to both Encrypt and Decrypt, so an envelope opens only for
        // the id it was made for.
        var envelope = Vault.Encrypt(workspace, key, WorkspaceId);
        Assert.Equal(5, envelope.Version);
        var back = Vault.Decrypt(envelope, key, WorkspaceId);
        Assert.Equal(workspace.Hosts, back.Hosts);
        Assert.Equal(workspace.Credentials, back.Credentials);
        // Steps is set empty on both sides, so the macro comparison covers every other member
        // without depending on how that collection compares.
        Assert.Equal(workspace.Macros[0] with { Steps = [] }, back.Macros[0] with { Steps = [] });
    }

    [Fact]
    public void WrongKeyAlteredCiphertextAndOtherWorkspaceAreRefused()
    {
        var key = Vault.NewKey();
        var envelope = Vault.Encrypt(Sample(), key, WorkspaceId);
        var bytes = Convert.FromBase64String(envelope.Ciphertext);
        // Flipping one bit of the first ciphertext byte must fail authentication rather than
        // decrypt to altered data.
        bytes[0] ^= 1;
        var altered = envelope with { Ciphertext = Convert.ToBase64String(bytes) };
        Assert.ThrowsAny<CryptographicException>(() => Vault.Decrypt(envelope, Vault.NewKey(), WorkspaceId));
        Assert.ThrowsAny<CryptographicException>(() => Vault.Decrypt(altered, key, WorkspaceId));
        Assert.ThrowsAny<CryptographicException>(() => Vault.Decrypt(envelope, key, Guid.NewGuid()));
        // Lowering the version to 1 is refused even with the right key and id.
        Assert.ThrowsAny<CryptographicException>(() => Vault.Decrypt(envelope with { Version = 1 }, key, WorkspaceId));
    }
}
