/*
 * Stores a workspace as AES-GCM-encrypted JSON under a 32-byte key, with the workspace ID and
 * format version bound in as associated data. Encrypt picks the lowest format version that can
 * hold the workspace's features. Decrypt checks the version range, authenticates and deserializes
 * the content, validates it, and then rejects any content that needs a newer version than the
 * envelope declares. Both zero their plaintext buffers on every exit path.
 */
namespace Dravonor.Core;

public sealed record VaultEnvelope(
    int Version,string Nonce,string Ciphertext,string Tag);

/// <summary>The sole encrypted state and the revision that already includes it.</summary>
public sealed record VaultSnapshot(long Revision,VaultEnvelope? Envelope);

/// <summary>A newly encrypted state and the only revision it may replace.</summary>
public sealed record VaultWrite(long ExpectedRevision,VaultEnvelope Envelope);

public static class Vault{
    /// <summary>
    /// Used as AES-GCM associated data, so an envelope decrypted with another workspace ID or
    /// version fails authentication. For example, version 5 yields "dravonor:workspace:v5:"
    /// followed by the ID in hyphenated D format.
    /// </summary>
    static byte[] Context(Guid workspaceId,int version)
    {
        if(workspaceId==Guid.Empty)
            throw new ArgumentException("Workspace ID is required.");
        return System.Text.Encoding.UTF8.GetBytes(
            $"dravonor:workspace:v{version}:{workspaceId:D}");
    }
    /// <summary>
    /// Produces 32 random bytes, the only key length that Encrypt and Decrypt accept.
    /// </summary>
    public static byte[] NewKey()=>System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);

    public static VaultEnvelope Encrypt(
        Workspace workspace,byte[] key,Guid workspaceId)
    {
        if(key.Length!=32)
            throw new ArgumentException("Vault keys must contain exactly 32 bytes.");
        workspace.Validate();
        // The features are tested from newest to oldest, and the first match sets the version. A
        // workspace whose only notable feature is a host on port 2222 gets version 5, and it would
        // still get 5 if it also held private-key credentials.
        int version=workspace.Macros.Any(m=>m.IsSequence&&m.Parameterized)?9:
            workspace.Macros.Any(m=>m.Steps.Any(s=>s.Kind==MacroStepKind.WaitForOutput))?8:
            workspace.TunnelProfiles.Any(profile=>profile.Mode!=TunnelMode.Local)?7:
            workspace.Macros.Any(macro=>macro.IsSequence)?6:
            workspace.Hosts.Any(host=>host.Port!=22)?5:
            workspace.TunnelProfiles.Length>0?4:
            workspace.Macros.Any(m=>m.Parameterized)?3:
            workspace.Credentials.Any(c=>c.Kind==CredentialKind.PrivateKey)?2:
            1;
        byte[] json=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(workspace);
        try{
            byte[] nonce=System.Security.Cryptography.RandomNumberGenerator.GetBytes(12);
            // GCM output is the same length as its input, and the 16-byte tag matches the tag size
            // given to AesGcm.
            byte[] ciphertext=new byte[json.Length], tag=new byte[16];
            using var aes=new System.Security.Cryptography.AesGcm(key,16);
            aes.Encrypt(nonce,json,ciphertext,tag,Context(workspaceId,version));
            return new VaultEnvelope(version,Convert.ToBase64String(nonce),
                Convert.ToBase64String(ciphertext),Convert.ToBase64String(tag));
        } finally{
            // Runs even if encryption throws, so the serialized JSON never outlives the call.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(json);
        }
    }
    public static Workspace Decrypt(VaultEnvelope envelope,byte[] key,Guid workspaceId)
    {
        if(key.Length!=32)
            throw new ArgumentException("Vault keys must contain exactly 32 bytes.");
        // The version is checked before decrypting because it feeds the associated data.
        if(envelope.Version is<1 or>9)
            throw new System.Security.Cryptography.CryptographicException(
                "Unsupported vault format.");
        byte[] ciphertext=Convert.FromBase64String(envelope.Ciphertext);
        byte[] plaintext=new byte[ciphertext.Length];
        try{
            using var aes=new System.Security.Cryptography.AesGcm(key,16);
            // A wrong key, workspace ID, version, or altered data makes this throw instead of
            // returning plaintext.
            aes.Decrypt(Convert.FromBase64String(envelope.Nonce),ciphertext,
                Convert.FromBase64String(envelope.Tag),plaintext,
                Context(workspaceId,envelope.Version));
            var ws=System.Text.Json.JsonSerializer.Deserialize<Workspace>(plaintext)
                ?? throw new System.Security.Cryptography.CryptographicException("Empty vault.");
            ws.Validate();
            // Each feature has the same minimum version as in Encrypt; && binds tighter than ||,
            // so each line is one check. For example, a version 4 envelope containing a host on
            // port 2200 is rejected because non-22 ports need version 5.
            if(envelope.Version<9&&ws.Macros.Any(m=>m.IsSequence&&m.Parameterized)||
                envelope.Version<8&&ws.Macros.Any(m=>m.Steps.Any(s=>s.Kind==MacroStepKind.WaitForOutput))||
                envelope.Version<7&&ws.TunnelProfiles.Any(profile=>profile.Mode!=TunnelMode.Local)||
                envelope.Version<6&&ws.Macros.Any(macro=>macro.IsSequence)||
                envelope.Version<5&&ws.Hosts.Any(host=>host.Port!=22)||
                envelope.Version<4&&ws.TunnelProfiles.Length>0||
                envelope.Version<3&&ws.Macros.Any(m=>m.Parameterized)||
                envelope.Version<2&&ws.Credentials.Any(c=>c.Kind==CredentialKind.PrivateKey))
                throw new System.Security.Cryptography.CryptographicException(
                    "Vault content requires a newer format version.");
            return ws;
        } finally{
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
        }
    }
}

public sealed record EncryptedVaultBackup(
    int BackupVersion,
    Guid WorkspaceId,
    long Revision,
    DateTimeOffset ExportedAt,
    int CiphertextBytes,
    string PayloadSha256,
    VaultEnvelope Envelope);
