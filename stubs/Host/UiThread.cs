// Stand-in for the phone platform: the app's one UI thread. Work that the app posts to it
// (dispatcher, MainThread, continuations of awaited calls) waits in a queue until the host
// pumps it; the host counts the app's running async void methods to know when the app is idle.
using Microsoft.Maui.Dispatching;

namespace Host;

sealed class UiThread : SynchronizationContext
{
    readonly object gate = new();
    readonly Queue<(SendOrPostCallback Callback, object State)> queue = new();
    int operations;

    /// <summary>Async void methods started on this thread and not yet finished.</summary>
    public int Operations => Volatile.Read(ref operations);

    public override void Post(SendOrPostCallback d, object state)
    {
        lock (gate)
        {
            queue.Enqueue((d, state));
            Monitor.PulseAll(gate);
        }
    }

    public override void Send(SendOrPostCallback d, object state)
    {
        if (Current == this)
        {
            d(state);
            return;
        }
        using var done = new ManualResetEventSlim();
        Exception error = null;
        Post(s =>
        {
            try { d(s); }
            catch (Exception e) { error = e; }
            finally { done.Set(); }
        }, state);
        done.Wait();
        if (error != null)
            throw error;
    }

    public override void OperationStarted() => Interlocked.Increment(ref operations);

    public override void OperationCompleted()
    {
        Interlocked.Decrement(ref operations);
        lock (gate)
            Monitor.PulseAll(gate);
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Takes the next piece of work, waiting up to the timeout for one to be posted.</summary>
    public bool TryTake(TimeSpan timeout, out Action work)
    {
        lock (gate)
        {
            if (queue.Count == 0)
                Monitor.Wait(gate, timeout);
            if (queue.Count == 0)
            {
                work = null;
                return false;
            }
            var (callback, state) = queue.Dequeue();
            work = () => callback(state);
            return true;
        }
    }

    /// <summary>Runs the action with this thread's context as the current one, then restores the caller's.</summary>
    public void Enter(Action action)
    {
        var previous = Current;
        SetSynchronizationContext(this);
        try { action(); }
        finally { SetSynchronizationContext(previous); }
    }
}

/// <summary>The dispatcher of the UI thread: code running under the UI thread's context needs no dispatch.</summary>
sealed class UiDispatcher : IDispatcher
{
    readonly UiThread ui;

    public UiDispatcher(UiThread ui) => this.ui = ui;

    public bool IsDispatchRequired => SynchronizationContext.Current != ui;

    public bool Dispatch(Action action)
    {
        ui.Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => ui.Post(_ => action(), null), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);
}

sealed class UiDispatcherProvider : IDispatcherProvider
{
    readonly UiThread ui;
    readonly UiDispatcher dispatcher;

    public UiDispatcherProvider(UiThread ui)
    {
        this.ui = ui;
        dispatcher = new UiDispatcher(ui);
    }

    public IDispatcher GetForCurrentThread() => SynchronizationContext.Current == ui ? dispatcher : null;
}

sealed class UiTimer : IDispatcherTimer
{
    readonly UiDispatcher dispatcher;
    Timer timer;

    public UiTimer(UiDispatcher dispatcher) => this.dispatcher = dispatcher;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => timer != null;

    public event EventHandler Tick;

    public void Start()
    {
        Stop();
        var period = IsRepeating ? Interval : Timeout.InfiniteTimeSpan;
        timer = new Timer(_ => dispatcher.Dispatch(OnTick), null, Interval, period);
    }

    public void Stop()
    {
        timer?.Dispose();
        timer = null;
    }

    void OnTick()
    {
        if (!IsRepeating)
            Stop();
        Tick?.Invoke(this, EventArgs.Empty);
    }
}
