/*
 * Declares three tunnel modes: local, SOCKS, and remote.
 */
namespace Dravonor.Core;

public enum TunnelMode
{
    Local,
    Socks,
    Remote
}
