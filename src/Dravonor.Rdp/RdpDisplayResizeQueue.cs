/*
 * Holds at most one pending desktop size and releases it through TakeDue once its quiet period has
 * passed, but only while the caller's generation matches and the session is logged in. TakeDue
 * records what it releases, so Schedule refuses a repeat of that size. Suppress blocks one
 * generation outright.
 */
namespace Dravonor.Rdp;

/// <summary>
/// Debounces desktop-size requests: only the latest request of the current
/// generation is released after a quiet period, and a size equal to the one
/// last submitted for that generation is dropped.
/// </summary>
public sealed class RdpDisplayResizeQueue
{
    public static readonly TimeSpan QuietPeriod = TimeSpan.FromMilliseconds(300);

    (long Generation, RdpDisplaySize Size, DateTimeOffset At)? pending;
    (long Generation, RdpDisplaySize Size)? submitted;
    /// <summary>
    /// Only one generation is suppressed at a time; a later Suppress call replaces it.
    /// </summary>
    long? suppressedGeneration;

    public bool Schedule(
        long generation,
        RdpDisplaySize size,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(size);
        if (generation <= 0)
            throw new ArgumentOutOfRangeException(nameof(generation));

        // Record equality compares width, height and scale by value, and a refused request also
        // discards whatever was pending.
        if (suppressedGeneration == generation ||
            submitted is { Generation: var submittedGeneration, Size: var submittedSize } &&
            submittedGeneration == generation && submittedSize == size)
        {
            pending = null;
            return false;
        }

        // An identical repeat keeps the existing deadline, so steady repeats cannot postpone
        // release: A scheduled at 0 ms and again at 100 ms is still due at 300 ms.
        if (pending is { Generation: var pendingGeneration, Size: var pendingSize } &&
            pendingGeneration == generation && pendingSize == size)
        {
            return true;
        }

        // Any other size or generation replaces the pending one and restarts the timer: B
        // scheduled at 200 ms is due at 500 ms.
        pending = (generation, size, now + QuietPeriod);
        return true;
    }

    public RdpDisplaySize? TakeDue(
        DateTimeOffset now,
        long generation,
        bool loggedIn)
    {
        if (pending is not var (pendingGeneration, size, due))
            return null;

        if (pendingGeneration != generation ||
            !loggedIn || suppressedGeneration == generation)
        {
            pending = null;
            return null;
        }

        if (now < due)
            return null;

        pending = null;
        submitted = (generation, size);
        return size;
    }

    public void Suppress(long generation)
    {
        suppressedGeneration = generation;
        pending = null;
    }

    public void Cancel()
        => pending = null;
}
