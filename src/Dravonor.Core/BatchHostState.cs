/*
 * Declares five batch host states: queued, running, succeeded, failed, canceled.
 */
namespace Dravonor.Core;

public enum BatchHostState
{
    Queued,
    Running,
    Succeeded,
    Failed,
    Canceled,
}
