/*
 * Summary of one host's planned move between groups, for review.
 */
namespace Dravonor.Core;

public sealed record HostMoveReview(
    Guid HostId,
    string Name,
    string Address,
    int Port,
    string SourceGroup,
    string DestinationGroup,
    bool WillMove);
