/*
 * Role and host-key review enumerations, plus an interface exposing an optional authentication
 * attempt.
 */
namespace Dravonor.Ssh;

public enum SshAuthenticationRole
{
    Target,
    JumpHost
}

public enum HostKeyReviewState
{
    FirstTrust,
    Matches,
    Changed,
    Invalid
}

internal interface IOwnedAuthentication
{
    SshAuthenticationAttempt? Authentication { get; }
}
