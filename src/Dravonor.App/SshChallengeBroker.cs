/*
 * Turns SSH authentication challenges into modal prompts on one owner page, showing one prompt at
 * a time. Each interaction from CreateInteraction captures the current generation. Every challenge
 * it raises becomes a Pending entry, and RunAsync then waits on a single-slot semaphore, shows an
 * SshChallengePage on the main thread and completes the caller's task with the responses. Cancel
 * bumps the generation and stops every entry, so challenges from older interactions are refused
 * and any displayed ones are discarded. The pending list is shared state guarded by one lock, and
 * Dismissal lets callers wait until each prompt's modal is gone.
 */
namespace Dravonor.App;

/// <summary>Queues at most one interactive SSH authentication modal per owner page.</summary>
internal sealed class SshChallengeBroker
{
    sealed class Pending
    {
        public Pending(CancellationTokenSource stop)
        {
            Stop = stop;
            // Both sources run continuations asynchronously, so awaiters do not resume inline on
            // the thread that completes them, such as the UI thread.
            Answer = new TaskCompletionSource<IReadOnlyList<string>>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Dismissed = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public CancellationTokenSource Stop { get; }
        public TaskCompletionSource<IReadOnlyList<string>> Answer { get; }
        public TaskCompletionSource Dismissed { get; }
    }

    Page owner;
    /// <summary>
    /// Counts queued and displayed entries alike; with eight already pending, the ninth request
    /// fails without being queued.
    /// </summary>
    const int MaximumRequests = 8;
    readonly object sync = new();
    /// <summary>
    /// A single slot, so at most one prompt is on screen; later requests wait here and can still be
    /// canceled through their stop token.
    /// </summary>
    readonly SemaphoreSlim display = new(1, 1);
    readonly List<Pending> pending = [];
    /// <summary>
    /// Only Cancel increments this; requests compare it with the value captured when their
    /// interaction was created.
    /// </summary>
    long generation;

    public SshChallengeBroker(Page owner) => this.owner = owner;

    /// <summary>Raised when the pending prompts are canceled, before they are stopped.</summary>
    public event Action? Canceled;

    /// <summary>Completes after every already-owned prompt has removed its modal.</summary>
    public Task Dismissal
    {
        get
        {
            // Snapshot taken under the lock: entries added afterward are not awaited, and with
            // nothing pending the task is already complete.
            lock (sync)
                return Task.WhenAll(pending.Select(
                    (Pending request) => request.Dismissed.Task));
        }
    }

    public Dravonor.Ssh.SshAuthenticationInteraction CreateInteraction(CancellationToken lifetime,
        Func<bool>? isCurrent = null)
    {
        // Captured once, so if Cancel later moves the generation from 0 to 1, every challenge from
        // this interaction is refused.
        long expected;
        lock (sync)
            expected = generation;

        return new Dravonor.Ssh.SshAuthenticationInteraction(
            (challenge, ct) => RequestAsync(challenge, lifetime, ct, expected,
                isCurrent));
    }

    public void Cancel()
    {
        Pending[] active;
        lock (sync)
        {
            generation++;
            // Copied under the lock so the event and the Stop calls run outside it.
            active = pending.ToArray();
        }

        Canceled?.Invoke();

        // Queued callers wake as requests leave pending. A displayed request observes
        // its linked source and removes its own modal before disposing that source.
        foreach (Pending p in active)
        {
            // RunAsync may finish and dispose this source after the snapshot was taken, which is
            // why that exception is ignored.
            try { p.Stop.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    Task<IReadOnlyList<string>> RequestAsync(Dravonor.Ssh.SshAuthenticationChallenge challenge,
        CancellationToken lifetime, CancellationToken ct, long expected, Func<bool>? isCurrent)
    {
        Pending request;
        lock (sync)
        {
            // The checks and the insertion share one lock, so a concurrent Cancel either includes
            // this entry in its snapshot or makes this check fail.
            if (expected != generation
                || lifetime.IsCancellationRequested || ct.IsCancellationRequested)
            {
                return Task.FromCanceled<IReadOnlyList<string>>(new CancellationToken(true));
            }

            // Queued challenges retain closures and prompt-path state.
            if (pending.Count >= MaximumRequests)
            {
                return Task.FromException<IReadOnlyList<string>>(new InvalidOperationException(
                    "Too many pending SSH authentication requests. Cancel or finish an " +
                    "existing connection before trying again."));
            }

            // The linked source fires for the interaction lifetime, the per-call token, or Cancel.
            request = new Pending(CancellationTokenSource.CreateLinkedTokenSource(lifetime, ct));
            pending.Add(request);
        }

        // Fire-and-forget: RunAsync catches its own failures and reports them only through Answer.
        _ = RunAsync(request, challenge, expected, isCurrent);
        return request.Answer.Task;
    }

    async Task RunAsync(Pending request, Dravonor.Ssh.SshAuthenticationChallenge challenge,
        long expected, Func<bool>? isCurrent)
    {
        var token = request.Stop.Token;
        IReadOnlyList<string>? answer = null;
        SshChallengePage? page = null;
        // Cancels the caller's task at once, even while this request is still waiting for the
        // semaphore or for the modal to close.
        CancellationTokenRegistration cancellationRegistration = token.Register(
            () => request.Answer.TrySetCanceled(token));
        bool acquired = false;
        try
        {
            await display.WaitAsync(token).ConfigureAwait(false);
            acquired = true;
            answer = await MainThread.InvokeOnMainThreadAsync<IReadOnlyList<string>>(async () =>
            {
                token.ThrowIfCancellationRequested();
                // Rechecked on the UI thread because Cancel may have run while this request was
                // queued.
                lock (sync)
                    if (generation != expected) throw new OperationCanceledException();
                // The owner check and the first ModalNavigationManager interaction are
                // atomic on this UI thread. Never probe an owner that has been torn down.
                Page? top = owner.Navigation.ModalStack.LastOrDefault();
                // Proceeds only if the owner has a window, is loaded, is not covered by another
                // modal, and is still current according to the optional callback.
                if (owner.Window is null || !owner.IsLoaded || (top is not null && top != owner)
                    || isCurrent?.Invoke() == false)
                    throw new OperationCanceledException(
                        "The SSH authentication owner is no longer available.");

                page = new SshChallengePage(challenge, token, Cancel);
                var result = await page.ShowAsync(owner.Navigation);
                if (token.IsCancellationRequested || isCurrent?.Invoke() == false)
                {
                    // Responses that arrive after cancellation are zeroed before being dropped
                    // instead of being returned.
                    if (result is string[] cleared) Array.Clear(cleared);
                    throw new OperationCanceledException(token);
                }
                lock (sync)
                    if (generation != expected)
                    {
                        if (result is string[] cleared) Array.Clear(cleared);
                        throw new OperationCanceledException();
                    }
                return result;
            }).ConfigureAwait(false);

            // TrySetResult fails when the registration has already canceled Answer; the unused
            // responses are then cleared.
            if (!request.Answer.TrySetResult(answer) && answer is string[] rejected)
                Array.Clear(rejected);
        }
        catch (OperationCanceledException)
        {
            request.Answer.TrySetCanceled();
        }
        catch (Exception)
        {
            // Platform and modal-lifetime faults are intentionally redacted. Never
            // forward an exception message here because it can name the prompt path.
            request.Answer.TrySetException(new InvalidOperationException(
                "The SSH authentication prompt could not be shown. Reconnect explicitly to try again."));
        }
        finally
        {
            // Cleanup order: wait for the modal to leave, free the display slot, then remove the
            // entry and dispose its source, and signal Dismissed last so Dismissal completes only
            // after all of that.
            if (page is not null) await page.Dismissal.ConfigureAwait(false);
            if (acquired) display.Release();
            cancellationRegistration.Dispose();
            lock (sync) pending.Remove(request);
            request.Stop.Dispose();
            request.Dismissed.TrySetResult();
        }
    }
}
