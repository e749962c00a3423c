// Stands in for the UI thread and dispatcher of a MAUI platform (WinUI's DispatcherQueue on Windows):
// one thread runs all UI work in order, and its SynchronizationContext brings awaits back to it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace Dravonor.Headless;

sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<(SendOrPostCallback Work, object? State, bool Counted)> queue = new();
    private readonly Thread thread;
    private int pending;

    public UiThread()
    {
        thread = new Thread(Run) { IsBackground = true, Name = "UI" };
        thread.Start();
    }

    /// <summary>Raised on the UI thread for an exception no code caught, where a platform would crash.</summary>
    public event Action<Exception>? Unhandled;

    /// <summary>True when no work is queued or running; timer ticks are not counted.</summary>
    public bool IsIdle => Volatile.Read(ref pending) == 0;

    public override void Post(SendOrPostCallback d, object? state) => Enqueue(d, state, true);
    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => { d(state); return 0; });
    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs work on the UI thread and waits for its result.</summary>
    public T Invoke<T>(Func<T> work)
    {
        if (!IsDispatchRequired) return work();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(_ => { try { done.SetResult(work()); } catch (Exception e) { done.SetException(e); } }, null);
        return done.Task.GetAwaiter().GetResult();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != thread;
    public bool Dispatch(Action action) { Post(_ => action(), null); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Timer? timer = null;
        timer = new Timer(_ => { timer!.Dispose(); Enqueue(_ => action(), null, false); }, null, Timeout.Infinite, Timeout.Infinite);
        timer.Change(delay, Timeout.InfiniteTimeSpan);
        return true;
    }
    public IDispatcherTimer CreateTimer() => new UiTimer(this);
    public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

    private void Enqueue(SendOrPostCallback work, object? state, bool counted)
    {
        if (counted) Interlocked.Increment(ref pending);
        queue.Add((work, state, counted));
    }

    private void Run()
    {
        SetSynchronizationContext(this);
        foreach (var (work, state, counted) in queue.GetConsumingEnumerable())
        {
            try { work(state); }
            catch (Exception e) { Unhandled?.Invoke(e); }
            finally { if (counted) Interlocked.Decrement(ref pending); }
        }
    }

    private sealed class UiTimer(UiThread ui) : IDispatcherTimer
    {
        private Timer? timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            var period = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
            Timer? started = null;
            started = new Timer(_ => ui.Enqueue(_ => Fire(started!), null, false), null, Timeout.Infinite, Timeout.Infinite);
            timer = started;
            started.Change(period, IsRepeating ? period : Timeout.InfiniteTimeSpan);
        }

        public void Stop() { timer?.Dispose(); timer = null; }

        private void Fire(Timer source)
        {
            if (timer != source) return;
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
