/*
 * Declares the two connection protocols used here: SSH and RDP.
 */
namespace Dravonor.Core;

public enum ConnectionProtocol
{
    Ssh,
    Rdp
}
