/*
 * Cancels one token when Cancel is called or when any of the parent tokens passed in is cancelled,
 * and cancellation starts at most once. Disposal unhooks the parents, cancels anyway, waits for
 * the cancellation callbacks and ignores their exceptions, then disposes the source once.
 */
namespace Dravonor.Core;

public sealed class AuthenticationCancellation : IAsyncDisposable
{
    private readonly CancellationTokenSource source = new();
    private readonly CancellationTokenRegistration[] parents;
    private readonly object sync = new();
    private Task? callbacks;
    private bool disposed;

    public AuthenticationCancellation(params CancellationToken[] parentTokens)
    {
        parents = parentTokens.Select(token => token.Register(Cancel)).ToArray();
    }

    public CancellationToken Token => source.Token;
    public bool IsCancellationRequested => source.IsCancellationRequested;

    public void Cancel()
    {
        lock (sync)
        {
            // Only the first call starts cancellation. Later calls, and calls after disposal,
            // return without doing anything.
            if (callbacks is not null || disposed) return;
            callbacks = source.CancelAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The parent hooks are removed first, so no parent can call Cancel once the source is
        // being disposed.
        foreach (var registration in parents) await registration.DisposeAsync();
        Cancel();
        Task? currentCallbacks;
        lock (sync) currentCallbacks = callbacks ?? Task.CompletedTask;
        try
        {
            await currentCallbacks.ConfigureAwait(false);
        }
        catch (Exception) { }
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            source.Dispose();
        }
    }
}
