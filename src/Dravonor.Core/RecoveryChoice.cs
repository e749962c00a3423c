/*
 * Declares which side a conflicting recovery record keeps: local or server.
 */
namespace Dravonor.Core;

public enum RecoveryChoice
{
    Local,
    Server
}
