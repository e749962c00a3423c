/*
 * Describes a tunnel bound to a host and checks it with Validate, which throws argument exceptions
 * for bad IDs, names, modes or ports. SOCKS-mode profiles must leave the destination and remote
 * port empty; other modes need a hostname or bare IP and a remote port from 1 to 65535.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Dravonor.Core;

public sealed record TunnelProfile(
    Guid Id,
    Guid HostId,
    string Name,
    string Destination,
    int RemotePort,
    int LocalPort = 0)
{
    /// <summary>
    /// Mode is left out of written JSON when it holds the enum's default value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public TunnelMode Mode { get; init; }

    public void Validate()
    {
        if (Id == Guid.Empty || HostId == Guid.Empty)
            throw new ArgumentException("Tunnel profile and host IDs are required.");
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 100 || Name.Any(char.IsControl)) throw new ArgumentException("A tunnel profile name of at most 100 characters without control characters is required.");
        // Rejects numeric values with no named member, such as an integer cast to the enum.
        if (!Enum.IsDefined(Mode)) throw new ArgumentException("Unsupported tunnel profile mode.");
        if (LocalPort is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(LocalPort));
        if (Mode == TunnelMode.Socks)
        {
            // A null Destination also fails here, because only the exact empty string passes.
            if (Destination != "" || RemotePort != 0) throw new ArgumentException("SOCKS profiles cannot contain a fixed destination.");
            return;
        }
        // Brackets are refused, so IPv6 must be bare: "::1" passes, but "[::1]" is rejected.
        if (string.IsNullOrWhiteSpace(Destination) || Destination.Length > 253 || Destination.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)) || Destination.StartsWith('[') || Destination.EndsWith(']') || Uri.CheckHostName(Destination) == UriHostNameType.Unknown)
            throw new ArgumentException("Enter a destination hostname or unbracketed IP address of at most 253 characters.");
        if (RemotePort is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(RemotePort));
    }
}
