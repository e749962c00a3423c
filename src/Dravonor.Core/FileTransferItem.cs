/*
 * Transfer records: an item, progress reports linked to it through ItemId, and a result that
 * carries the whole item.
 */
namespace Dravonor.Core;

public sealed record FileTransferItem(Guid Id, string SourceName, string DestinationPath);

public sealed record FileTransferProgress(
    Guid ItemId,
    FileTransferState State,
    long BytesTransferred);

public sealed record FileTransferResult(
    FileTransferItem Item,
    FileTransferState State,
    long BytesTransferred);
