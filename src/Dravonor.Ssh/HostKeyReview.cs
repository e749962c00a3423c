/*
 * Captures a host snapshot and the fingerprint a server offered, then classifies how that
 * fingerprint relates to the host's stored pin. Apply later writes the offered pin into a
 * workspace. It does so only if that workspace still holds exactly the captured host, unchanged.
 */
using Dravonor.Core;

namespace Dravonor.Ssh;

public sealed class HostKeyReview {
    public Host CapturedHost { get; }
    public string OfferedFingerprint { get; }
    public HostKeyReviewState State { get; }

    public HostKeyReview(Host capturedHost, string offeredFingerprint) {
        ArgumentNullException.ThrowIfNull(capturedHost);
        if (capturedHost.Protocol != ConnectionProtocol.Ssh || capturedHost.Id == Guid.Empty)
            throw new ArgumentException("Select an SSH host with a non-empty ID.", nameof(capturedHost));
        if (!SshHostKey.IsValidPin(offeredFingerprint))
            throw new ArgumentException(
                "The offered SSH key must be an OpenSSH SHA256 fingerprint.",
                nameof(offeredFingerprint));
        CapturedHost = capturedHost;
        OfferedFingerprint = offeredFingerprint;
        // No stored pin gives FirstTrust, a malformed one gives Invalid, an ordinal-equal one
        // gives Matches, and anything else gives Changed.
        State = string.IsNullOrEmpty(capturedHost.HostKeySha256)
            ? HostKeyReviewState.FirstTrust
            : !SshHostKey.IsValidPin(capturedHost.HostKeySha256)
                ? HostKeyReviewState.Invalid
            : string.Equals(
                  capturedHost.HostKeySha256,
                  offeredFingerprint,
                  StringComparison.Ordinal)
                ? HostKeyReviewState.Matches
                : HostKeyReviewState.Changed;
    }

    /// <summary>
    /// Returns a new workspace only if the exact audited host still exists and
    /// its pinned key differs from the offered one. Re-reviewing a matching key
    /// is idempotent, but a deleted or materially changed host fails explicitly.
    /// </summary>
    public Workspace Apply(Workspace current) {
        ArgumentNullException.ThrowIfNull(current);
        // Taking two results is enough to detect a duplicated ID without scanning further.
        var matches = current.Hosts.Where(host => host.Id == CapturedHost.Id).Take(2).ToArray();
        // Host is compared by value with the snapshot, so any edit made since the review fails.
        if (matches.Length != 1 || matches[0] != CapturedHost) {
            throw new InvalidOperationException(
                "The host changed or was removed while reviewing its SSH key. Review the current host again.");
        }

        // For FirstTrust, Invalid and Changed, a new workspace is returned in which only the
        // captured host has its pin replaced.
        if (State == HostKeyReviewState.Matches) return current;
        return current with {
            Hosts = current.Hosts
                .Select(host => host.Id == CapturedHost.Id
                    ? host with { HostKeySha256 = OfferedFingerprint }
                    : host)
                .ToArray()
        };
    }
}
