/*
 * Runs a list of 1 to 100 file transfers one at a time through a caller-supplied delegate and
 * returns one result per item, in plan order. RunAsync and RunLocalAsync differ only in how
 * destinations are checked and whether duplicate destinations compare case-insensitively. The
 * whole plan is validated before any transfer starts. Each item gets its own TransferProgress
 * reporter, which forwards byte counts to the optional observer at most about every 100 ms and
 * then sends a final state. The run stops at the first failure or cancellation, and items that
 * were never reached are reported as NotStarted.
 */
namespace Dravonor.Core;

/// <summary>
/// Runs one bounded, single-stream transfer plan. File boundaries are explicit; callers
/// provide the transfer operation and receive only snapshot-copyable progress updates.
/// </summary>
public static class FileTransferQueue
{
    public const int MaximumItems = 100;

    /// <summary>Runs a plan whose destinations are absolute POSIX-style paths.</summary>
    /// <param name="progress">Optional observer; exceptions it throws are ignored.</param>
    public static Task<FileTransferResult[]> RunAsync(
        IReadOnlyList<FileTransferItem> items,
        Func<FileTransferItem, IProgress<long>, CancellationToken, Task> transfer,
        CancellationToken ct = default,
        Action<FileTransferProgress>? progress = null) =>
        RunCoreAsync(items, transfer, ct, progress, local: false);

    /// <summary>Runs a plan whose destinations are validated local save paths.</summary>
    public static Task<FileTransferResult[]> RunLocalAsync(
        IReadOnlyList<FileTransferItem> items,
        Func<FileTransferItem, IProgress<long>, CancellationToken, Task> transfer,
        CancellationToken ct = default,
        Action<FileTransferProgress>? progress = null) =>
        RunCoreAsync(items, transfer, ct, progress, local: true);

    private static async Task<FileTransferResult[]> RunCoreAsync(
        IReadOnlyList<FileTransferItem> items,
        Func<FileTransferItem, IProgress<long>, CancellationToken, Task> transfer,
        CancellationToken ct,
        Action<FileTransferProgress>? progress,
        bool local)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(transfer);

        // The plan is copied to an array, so changes to the caller's list after this point affect
        // neither validation nor the run.
        var plan = items.ToArray();
        if (plan is not { Length: >= 1 and <= MaximumItems })
        {
            throw new ArgumentException($"Choose between 1 and {MaximumItems} files.", nameof(items));
        }

        var ids = new HashSet<Guid>();
        // Local destinations that differ only in case count as duplicates, while POSIX-style
        // destinations must match exactly to collide.
        var targets = new HashSet<string>(local ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var item in plan)
        {
            // One bad item rejects the whole plan. Ids must be non-empty and unique, source names
            // must be 1 to 255 characters and not blank or containing control characters, and
            // destinations must be valid and unique.
            if (item is null || item.Id == Guid.Empty || !ids.Add(item.Id)
                || string.IsNullOrWhiteSpace(item.SourceName) || item.SourceName.Length > 255
                || item.SourceName.Any(char.IsControl)
                || !(local ? LocalDownloadName.IsValid(item.DestinationPath) : ValidDestination(item.DestinationPath))
                || !targets.Add(item.DestinationPath))
            {
                throw new ArgumentException("The transfer plan contains an invalid or duplicate file.", nameof(items));
            }
        }

        // Every slot starts as NotStarted with 0 bytes, and any slot the loop never reaches keeps
        // that value.
        var results = plan.Select(a => new FileTransferResult(a, FileTransferState.NotStarted, 0)).ToArray();
        foreach (var item in plan)
        {
            Notify(progress, new(item.Id, FileTransferState.Pending, 0));
        }

        // Cancellation is checked before each item. The check inside the try block catches a
        // cancellation that arrives between this check and the delegate call.
        for (int next = 0; next < plan.Length && !ct.IsCancellationRequested; next++)
        {
            var item = plan[next];
            var reporter = new TransferProgress(item.Id, progress);
            reporter.Start();
            FileTransferState state;
            try
            {
                ct.ThrowIfCancellationRequested();
                await transfer(item, reporter, ct).ConfigureAwait(false);
                state = FileTransferState.Completed;
            }
            catch (Exception)
            {
                // Any exception counts as Canceled if the token is cancelled by this point,
                // whatever its actual cause. Otherwise it counts as Failed.
                state = ct.IsCancellationRequested ? FileTransferState.Canceled : FileTransferState.Failed;
            }

            // Finish sends the final state, blocks later reports for this item, and returns the
            // highest byte count accepted.
            results[next] = new(item, state, reporter.Finish(state));
            if (state != FileTransferState.Completed)
            {
                // With three items where the second fails, the results are Completed, Failed and
                // NotStarted, and the third item is never attempted.
                break;
            }
        }

        // Skipped items get a closing NotStarted notification, so every Pending sent earlier
        // receives a final state.
        for (int next = 0; next < plan.Length; next++)
        {
            if (results[next].State == FileTransferState.NotStarted)
            {
                Notify(progress, new(plan[next].Id, FileTransferState.NotStarted, 0));
            }
        }

        return results;
    }

    /// <summary>
    /// Accepts "/a/b". It rejects "/", "a/b", "/a//b", "/a/./b" and "/a/", because a trailing slash
    /// leaves an empty last segment.
    /// </summary>
    private static bool ValidDestination(string? path) =>
        path is { Length: > 1 and <= 4096 } && path[0] == '/'
        && !path.Any(char.IsControl)
        && path[1..].Split('/').All(segment => segment.Length > 0 && segment is not "." and not "..");

    /// <summary>
    /// Observer exceptions are swallowed here, so a failing observer can never turn a completed
    /// transfer into a failed one.
    /// </summary>
    private static void Notify(Action<FileTransferProgress>? observer, FileTransferProgress update)
    {
        try
        {
            observer?.Invoke(update);
        }
        catch (Exception)
        {
            // Observer failures are not transfer outcomes and must not corrupt file progress.
        }
    }

    /// <summary>
    /// The transfer delegate may report from any thread. The lock orders those reports, and because
    /// notifications are sent inside it, the observer sees byte counts in order.
    /// </summary>
    private sealed class TransferProgress(Guid id, Action<FileTransferProgress>? observer) : IProgress<long>
    {
        private readonly object gate = new();
        private long bytes;
        private long lastReport;
        private bool finished;

        public void Start()
        {
            lock (gate)
            {
                lastReport = System.Diagnostics.Stopwatch.GetTimestamp();
                Notify(observer, new(id, FileTransferState.Transferring, 0));
            }
        }

        public void Report(long value)
        {
            lock (gate)
            {
                // Only strictly increasing, non-negative counts are kept, and reports after Finish
                // are dropped.
                if (finished || value < 0 || value <= bytes)
                {
                    return;
                }

                bytes = value;
                long now = System.Diagnostics.Stopwatch.GetTimestamp();
                // Counts reported within 100 ms of the last notification are stored but not sent.
                // For example, with Start at 0 ms and reports at 50 ms and 120 ms, only the 120 ms
                // value is sent. Finish always delivers the latest count.
                if (System.Diagnostics.Stopwatch.GetElapsedTime(lastReport, now) < TimeSpan.FromMilliseconds(100))
                {
                    return;
                }

                lastReport = now;
                Notify(observer, new(id, FileTransferState.Transferring, bytes));
            }
        }

        public long Finish(FileTransferState state)
        {
            lock (gate)
            {
                finished = true;
                Notify(observer, new(id, state, bytes));
                return bytes;
            }
        }
    }
}
