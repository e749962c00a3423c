/*
 * Tries each target's connection in turn, working from a snapshot copy, and returns the targets
 * whose connect threw. Cancellation and validate exceptions stop the run, while dismiss runs after
 * every attempt and once more on exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dravonor.Core;

public static class SequentialConnectionLaunch
{
    public static async Task<IReadOnlyList<T>> RunAsync<T>(IReadOnlyList<T> targets,
        Action<T> validate, Func<T, Task> connect, Func<Task> dismiss, CancellationToken ct)
    {
        var copy = targets.ToArray();
        var failed = new List<T>();
        try
        {
            foreach (var target in copy)
            {
                ct.ThrowIfCancellationRequested();
                validate(target);
                try { await connect(target); }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { failed.Add(target); }
                finally { await dismiss(); }
                ct.ThrowIfCancellationRequested();
            }
            return failed;
        }
        finally
        {
            // Runs even when the list is empty or an exception escapes, so the caller always gets
            // a final dismiss.
            await dismiss();
        }
    }
}
