/*
 * Combines repeated update requests into at most one queued Run through the enqueue callback.
 * After Retire, the queued Run calls release once instead of update.
 */
namespace Dravonor.App;

internal sealed class DeferredNativeWork(
    Func<Action, bool> enqueue,
    Action update,
    Action release)
{
    private readonly Func<Action, bool> enqueue = enqueue;
    private readonly Action update = update;
    private readonly Action release = release;
    private bool pending;
    private bool running;
    private bool retired;
    private bool released;

    internal bool Request()
    {
        // Returns true if work is already queued or running, or if the page is retired. It returns
        // false only when enqueue refuses.
        return retired || pending || running || Schedule();
    }

    internal bool Retire()
    {
        retired = true;
        // If a run is queued or running, its finally block performs the release. Otherwise a new
        // run is scheduled to do it.
        return released || pending || running || Schedule();
    }

    private bool Schedule()
    {
        pending = true;
        // If enqueue refuses, pending is reset so a later request can try again.
        if (enqueue(Run)) return true;
        pending = false;
        return false;
    }

    private void Run()
    {
        pending = false;
        // A Run queued before the release finished exits here without calling update.
        if (running || released) return;
        running = true;
        try
        {
            if (!retired) update();
        }
        finally
        {
            running = false;
            if (retired && !released)
            {
                released = true;
                release();
            }
        }
    }
}
