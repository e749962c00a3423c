/*
 * Declares six file transfer states, Pending through Canceled, then NotStarted last.
 */
namespace Dravonor.Core;

public enum FileTransferState
{
    Pending,
    Transferring,
    Completed,
    Failed,
    Canceled,
    NotStarted
}
