/*
 * Small builders for hosts, groups, credentials and workspaces used across the Core tests, plus an
 * ed25519 public-key blob generator whose fill byte yields distinct keys and pins.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Dravonor.Core;

namespace Dravonor.Tests.Core;

/// <summary>Tiny builders shared by the Core tests.</summary>
static class Fx
{
    public static Credential Pw(string name = "ops") => new(Guid.NewGuid(), name, "secret");

    /// <summary>
    /// An empty address becomes name + ".example". User is root. The credential is linked by id
    /// only.
    /// </summary>
    public static Host Ssh(string name, string address = "", Guid? group = null, Credential? cred = null, int port = 22, Guid? jump = null) =>
        new(Guid.NewGuid(), name, address == "" ? name + ".example" : address, port, "root", ConnectionProtocol.Ssh, group, cred?.Id, null, jump);

    public static Host Rdp(string name) => new(Guid.NewGuid(), name, name + ".example", 3389, "admin", ConnectionProtocol.Rdp, null, null);

    public static HostGroup Group(string name, HostGroup? parent = null) => new(Guid.NewGuid(), name, parent?.Id);

    public static Workspace Ws(IEnumerable<HostGroup>? groups = null, IEnumerable<Host>? hosts = null, IEnumerable<Credential>? creds = null, IEnumerable<Macro>? macros = null) =>
        new([.. groups ?? []], [.. hosts ?? []], [.. creds ?? []], [.. macros ?? []]);

    /// <summary>An OpenSSH ed25519 public-key blob and its SHA256 pin.</summary>
    public static (string Base64, string Pin) Ed25519(byte fill)
    {
        var type = Encoding.ASCII.GetBytes("ssh-ed25519");
        // The layout is a 4-byte length, the 11-byte type name, a 4-byte length and 32 key bytes,
        // giving 51 bytes.
        var blob = new byte[4 + type.Length + 4 + 32];
        BinaryPrimitives.WriteInt32BigEndian(blob, type.Length);
        type.CopyTo(blob, 4);
        BinaryPrimitives.WriteInt32BigEndian(blob.AsSpan(4 + type.Length), 32);
        // The key bytes start at offset 8 + 11 = 19 and are all set to the fill value.
        blob.AsSpan(8 + type.Length).Fill(fill);
        // The pin is the base64 SHA-256 of the whole blob with '=' padding trimmed, prefixed by
        // "SHA256:".
        return (Convert.ToBase64String(blob), "SHA256:" + Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('='));
    }
}
