using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dravonor.Core;

public sealed record VaultEnvelope(int Version, string Nonce, string Ciphertext, string Tag);
public sealed record VaultSnapshot(long Revision, VaultEnvelope Envelope);
public sealed record VaultWrite(long ExpectedRevision, VaultEnvelope Envelope);

public static class Vault
{
    /// <summary>
    /// Binding the workspace ID as associated data makes an envelope decrypt only under the
    /// workspace it was sealed for, even with the same key.
    /// </summary>
    private static byte[] Context(Guid workspaceId) =>
        workspaceId == Guid.Empty ? throw new ArgumentException("Workspace ID is required.") :
        Encoding.UTF8.GetBytes($"dravonor:workspace:v1:{workspaceId:D}");

    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(32);

    public static VaultEnvelope Encrypt(Workspace workspace, byte[] key, Guid workspaceId)
    {
        if (key.Length != 32) throw new ArgumentException("Vault keys must contain exactly 32 bytes.");
        workspace.Validate();
        var plain = JsonSerializer.SerializeToUtf8Bytes(workspace);
        try
        {
            // A fresh random 12-byte nonce per save; reusing a nonce with the same key would break
            // AES-GCM.
            var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
            var ciphertext = new byte[plain.Length];
            var tag = new byte[AesGcm.TagByteSizes.MaxSize];
            using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
            aes.Encrypt(nonce, plain, ciphertext, tag, Context(workspaceId));
            return new VaultEnvelope(1, Convert.ToBase64String(nonce), Convert.ToBase64String(ciphertext), Convert.ToBase64String(tag));
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public static Workspace Decrypt(VaultEnvelope envelope, byte[] key, Guid workspaceId)
    {
        if (key.Length != 32) throw new ArgumentException("Vault keys must contain exactly 32 bytes.");
        if (envelope.Version != 1) throw new CryptographicException("Unsupported vault format.");
        var ciphertext = Convert.FromBase64String(envelope.Ciphertext);
        var plain = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
            // Throws on a wrong key, workspace ID or any tampered field before JSON parsing runs,
            // leaving the buffer unfilled.
            aes.Decrypt(Convert.FromBase64String(envelope.Nonce), ciphertext, Convert.FromBase64String(envelope.Tag), plain, Context(workspaceId));
            var decoded = JsonSerializer.Deserialize<Workspace>(plain, new JsonSerializerOptions()) ?? throw new CryptographicException("Empty vault.");
            // Validated again after decrypt so a sealed but invalid workspace is still rejected.
            decoded.Validate();
            return decoded;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}
