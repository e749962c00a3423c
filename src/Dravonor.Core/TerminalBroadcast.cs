/*
 * Sends one piece of terminal input to several sessions at once, and runs ordered macro steps
 * across those sessions. SetTargets picks the sessions and Arm starts a cancellation epoch with a
 * snapshot of them. Each send or sequence reads that snapshot under the lock, delivers through a
 * single-slot gate, and on failure disarms the epoch if it is still the one it started under.
 * Disarming, switching to a different session set, or disposing cancels the epoch, which stops
 * linked in-flight sends. Counters bound pending input, and TerminalBroadcastException lists the
 * sessions whose delivery failed.
 */
using System.Buffers;
using System.Threading.Channels;

namespace Dravonor.Core;

/// <summary>One validated ordered macro step report.</summary>
public sealed record MacroSequenceProgress(int StepIndex, int StepCount, MacroStepKind Kind, bool Delivered);
public sealed class TerminalBroadcastException : System.IO.IOException
{
    /// <summary>
    /// Receives the IDs that SendToTargetsAsync collected from targets whose send threw; other
    /// targets in the same call may already have the input.
    /// </summary>
    public TerminalBroadcastException(IReadOnlyList<Guid> failedTargetIds)
        : base("MultiExec stopped because input could not be delivered to every selected session. Some sessions may have received it; input will not be retried.")
    { FailedTargetIds = failedTargetIds; }
    public IReadOnlyList<Guid> FailedTargetIds { get; }
}
/// <summary>Fails closed if pending raw input exceeds this bound.</summary>
public sealed class TerminalBroadcast : IDisposable
{
    /// <summary>
    /// Counted per admitted SendAsync call from admission until its finally block, using each
    /// input's maximum encoded length.
    /// </summary>
    public const int MaximumPendingCharacters = 65_536;
    public const int MaximumPendingMessages = 128;
    private readonly object state = new();
    private readonly SemaphoreSlim sendGate = new(1, 1);
    /// <summary>
    /// Non-null means armed; its token is linked into every send, so cancelling it aborts them.
    /// </summary>
    private CancellationTokenSource? epoch;
    private TerminalBroadcastTarget[] targets = [];
    /// <summary>
    /// Snapshot taken by Arm and used by sends instead of targets, so SetTargets with the same IDs
    /// swaps target objects without changing who armed sends reach until the next arm.
    /// </summary>
    private TerminalBroadcastTarget[] armedTargets = [];
    private int pendingCharacters;
    private int pendingMessages;
    /// <summary>
    /// Rises on each arm and on each detach of a live epoch: arm gives 1, disarm 2, arm again 3.
    /// </summary>
    private long generation;
    private bool disposed;
    private bool sequenceRunning;
    public bool IsArmed { get { lock (state) return epoch is not null; } }
    public bool IsSequenceRunning { get { lock (state) return sequenceRunning; } }
    public long Generation { get { lock (state) return generation; } }
    /// <summary>
    /// Copied so callers never see later replacements of the array.
    /// </summary>
    public IReadOnlyList<TerminalBroadcastTarget> Targets { get { lock (state) return Array.AsReadOnly([.. targets]); } }
    public void SetTargets(IEnumerable<TerminalBroadcastTarget> selected)
    {
        ArgumentNullException.ThrowIfNull(selected);
        var updated = selected.ToArray();
        // Rejects null targets, empty IDs, blank names, missing SendAsync callbacks (even when
        // SendInputAsync exists) and duplicate IDs before any state changes.
        if (updated.Any(t => t is null || t.Id == Guid.Empty
            || t.SendAsync is null || string.IsNullOrWhiteSpace(t.Name))
            || updated.Select(t => t.Id).Distinct().Count() != updated.Length)
            throw new ArgumentException("Broadcast targets require unique session IDs, names and send callbacks.", nameof(selected));
        CancellationTokenSource? previous = null;
        lock (state)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The comparison ignores order, so reordering keeps the epoch armed, while adding or
            // removing any session disarms it.
            if (!targets.Select(t => t.Id).ToHashSet().SetEquals(updated.Select(t => t.Id)))
                previous = DetachEpoch();
            targets = updated;
        }
        // Cancelling runs token callbacks synchronously, so it happens after the lock is released.
        Cancel(previous);
    }
    /// <summary>Bind the epoch to the same validated target list shown to the user.</summary>
    public void Arm(IEnumerable<TerminalBroadcastTarget> selected)
    { SetTargets(selected); Arm(); }
    public void Arm()
    {
        lock (state)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (targets.Length == 0) throw new InvalidOperationException("Select at least one connected SSH session before enabling MultiExec.");
            // Arming again while armed keeps the first snapshot and generation.
            if (epoch is not null) return;
            armedTargets = [.. targets];
            epoch = new CancellationTokenSource();
            generation++;
        }
    }
    public void Disarm()
    {
        CancellationTokenSource? previous;
        lock (state) previous = DetachEpoch();
        Cancel(previous);
    }
    public Task SendAsync(string input, CancellationToken ct = default)
        => SendAsync(new TerminalInput.Text(input), ct);
    public async Task SendAsync(TerminalInput input, CancellationToken ct = default)
    {
        if (input is TerminalInput.Mouse)
            throw new ArgumentException("Mouse coordinates belong to one terminal and cannot be broadcast.", nameof(input));
        // The budget reserves the worst-case encoded size, not the actual size.
        var inputLength = TerminalInputEncoder.GetMaximumEncodedLength(input);
        CancellationTokenSource? linked = null; CancellationTokenSource active;
        TerminalBroadcastTarget[] recipients;
        lock (state)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (sequenceRunning) throw new InvalidOperationException("A macro sequence owns MultiExec input. Wait or cancel it before sending other input.");
            active = epoch ?? throw new InvalidOperationException("MultiExec is not enabled.");
            recipients = armedTargets;
            // With 60,000 characters pending, a 6,000-character input gives 66,000 > 65,536 and is
            // refused; the 129th concurrent message is refused likewise.
            if (pendingMessages < MaximumPendingMessages
                && pendingCharacters + inputLength <= MaximumPendingCharacters)
            {
                linked = CancellationTokenSource.CreateLinkedTokenSource(active.Token, ct);
                pendingMessages++; pendingCharacters += inputLength;
            }
        }
        if (linked is null)
        {
            // Refused input reserved nothing, so only the epoch is torn down before the throw.
            DisarmIfCurrent(active);
            throw new InvalidOperationException("MultiExec stopped because input exceeded its pending-input limit. Nothing will be replayed; inspect the sessions before enabling it again.");
        }
        var acquired = false;
        try
        {
            // One send or sequence delivers at a time, so concurrent calls never interleave their
            // input on a target.
            await sendGate.WaitAsync(linked.Token).ConfigureAwait(false); acquired = true;
            // Catches an epoch cancelled just as the gate was granted.
            linked.Token.ThrowIfCancellationRequested();
            await SendToTargetsAsync(recipients, input, linked.Token).ConfigureAwait(false);
        }
        catch { DisarmIfCurrent(active); throw; }
        finally
        {
            // The reservation is returned whether delivery succeeded, failed or was cancelled.
            if (acquired) sendGate.Release();
            linked.Dispose();
            lock (state) { pendingMessages--; pendingCharacters -= inputLength; }
        }
    }
    /// <summary>Execute a prevalidated macro epoch on the selected terminals in order.</summary>
    public async Task SendSequenceAsync(IReadOnlyList<MacroStep> steps, CancellationToken ct = default, Action<MacroSequenceProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(steps);
        var snapshot = steps.ToArray();
        // Validation runs on a copy, so later changes to the caller's list cannot affect the
        // running sequence.
        MacroSequence.ValidateSteps(snapshot);
        ct.ThrowIfCancellationRequested();
        CancellationTokenSource active; CancellationTokenSource linked; TerminalBroadcastTarget[] recipients;
        lock (state)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // A sequence starts only when no single send is pending, and it blocks SendAsync from
            // this point until the finally block.
            if (sequenceRunning || pendingMessages != 0) throw new InvalidOperationException("Wait for pending MultiExec input or the current sequence before starting another sequence.");
            active = epoch ?? throw new InvalidOperationException("MultiExec is not enabled.");
            recipients = armedTargets;
            // Checked before the gate so an unsupported target fails without disarming.
            if (snapshot.Any(s => s.Kind == MacroStepKind.WaitForOutput) && recipients.Any(t => t.BeginOutputWait is null))
                throw new InvalidOperationException("Every target must support output waits before this sequence can run.");
            linked = CancellationTokenSource.CreateLinkedTokenSource(active.Token, ct);
            sequenceRunning = true;
        }
        var acquired = false; var waits = new List<TerminalOutputWait>();
        try
        {
            await sendGate.WaitAsync(linked.Token).ConfigureAwait(false); acquired = true;
            for (var index = 0; index < snapshot.Length; index++)
            {
                linked.Token.ThrowIfCancellationRequested();
                // Each step is reported twice, first with Delivered false and then true once it
                // finishes.
                var step = snapshot[index]; ReportStep(index, step.Kind, false);
                linked.Token.ThrowIfCancellationRequested();
                if (step.Kind == MacroStepKind.Delay) await Task.Delay(step.DelayMilliseconds, linked.Token).ConfigureAwait(false);
                else if (step.Kind == MacroStepKind.WaitForOutput)
                {
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(linked.Token);
                    // A wait step reuses DelayMilliseconds as its timeout.
                    deadline.CancelAfter(step.DelayMilliseconds);
                    var pending = waits.Select(w => w.Completion).ToList();
                    // Each finished completion is awaited so a faulted wait surfaces its
                    // exception; a deadline expiry is turned into TimeoutException, while
                    // cancellation of the sequence itself stays an OperationCanceledException.
                    try { while (pending.Count > 0) { var completed = await Task.WhenAny(pending).WaitAsync(deadline.Token).ConfigureAwait(false); await completed.ConfigureAwait(false); pending.Remove(completed); } }
                    catch (OperationCanceledException) when (deadline.IsCancellationRequested && !linked.IsCancellationRequested) { throw new TimeoutException("Output did not match on every target before the wait timeout."); }
                    // Clearing means the next wait step only sees expectations armed by the
                    // command just before it.
                    foreach (var wait in waits) wait.Dispose();
                    waits.Clear();
                }
                else
                {
                    // Expectations must be armed before input, including matches in input echo.
                    if (index + 1 < snapshot.Length && snapshot[index + 1].Kind == MacroStepKind.WaitForOutput)
                        foreach (var target in recipients) waits.Add(target.BeginOutputWait!(snapshot[index + 1].Command));
                    // Line endings become single CRs and exactly one CR ends the line:
                    // "ls\r\npwd\n" becomes "ls\rpwd\r".
                    var line = step.Command.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Replace('\n', '\r').TrimEnd('\r') + "\r";
                    await SendToTargetsAsync(recipients, new TerminalInput.Text(line), linked.Token).ConfigureAwait(false);
                }
                linked.Token.ThrowIfCancellationRequested();
                ReportStep(index, step.Kind, true);
            }
            linked.Token.ThrowIfCancellationRequested();
        }
        catch { DisarmIfCurrent(active); throw; }
        finally { if (acquired) sendGate.Release(); linked.Dispose(); foreach (var wait in waits) wait.Dispose(); lock (state) sequenceRunning = false; }

        // Exceptions from the progress callback are swallowed so reporting cannot abort the
        // sequence.
        void ReportStep(int index, MacroStepKind kind, bool delivered)
        { try { progress?.Invoke(new MacroSequenceProgress(index, snapshot.Length, kind, delivered)); } catch (Exception) { } }
    }
    private static async Task SendToTargetsAsync(TerminalBroadcastTarget[] recipients, TerminalInput input, CancellationToken ct)
    {
        // Targets are sent to in parallel, and each target's exception, cancellation included,
        // becomes its ID instead of ending the batch.
        var outcomes = await Task.WhenAll(recipients.Select(async target =>
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                // Without SendInputAsync, input is encoded with every mode off and mouse tracking
                // disabled.
                if (target.SendInputAsync is { } sendInput) await sendInput(input, ct).ConfigureAwait(false);
                else await target.SendAsync!(TerminalInputEncoder.Encode(input,
                    new TerminalInputModes(false, false, TerminalMouseTracking.Off, false)), ct).ConfigureAwait(false);
                return (Guid?)null;
            }
            catch (Exception) { return (Guid?)target.Id; }
        })).ConfigureAwait(false);
        // Cancellation wins over reporting failed IDs.
        ct.ThrowIfCancellationRequested();
        var failedIds = outcomes.Where(id => id is not null).Select(id => id!.Value).ToArray();
        if (failedIds.Length != 0) throw new TerminalBroadcastException(Array.AsReadOnly(failedIds));
    }
    /// <summary>
    /// Callers must hold the lock and cancel the returned source only after releasing it.
    /// </summary>
    private CancellationTokenSource? DetachEpoch()
    {
        var previous = epoch; epoch = null; armedTargets = [];
        if (previous is not null) generation++;
        return previous;
    }
    /// <summary>
    /// The reference check stops a failure from an older epoch from disarming one armed since then.
    /// </summary>
    private void DisarmIfCurrent(CancellationTokenSource expected)
    { CancellationTokenSource? previous = null; lock (state) { if (ReferenceEquals(epoch, expected)) previous = DetachEpoch(); } Cancel(previous); }
    private static void Cancel(CancellationTokenSource? previous)
    { if (previous is null) return; try { previous.Cancel(); } finally { previous.Dispose(); } }
    public void Dispose()
    {
        CancellationTokenSource? previous;
        // Setting disposed under the lock makes later calls throw ObjectDisposedException.
        lock (state) { disposed = true; previous = DetachEpoch(); targets = []; }
        Cancel(previous);
    }
}
