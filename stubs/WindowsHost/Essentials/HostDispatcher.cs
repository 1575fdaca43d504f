// Stands in for the WinUI UI thread and MAUI's Windows dispatcher: one dedicated thread runs the
// queued work in order, with a SynchronizationContext so awaits on it come back to it.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.Maui.Dispatching;

namespace WindowsHost;

internal sealed class HostDispatcher : IDispatcher
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public HostDispatcher()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "Main UI thread" };
        _thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        var timer = default(Timer);
        timer = new Timer(_ => { timer!.Dispose(); Dispatch(action); }, null, delay, Timeout.InfiniteTimeSpan);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new HostDispatcherTimer(this);

    private void Run()
    {
        SynchronizationContext.SetSynchronizationContext(new HostSynchronizationContext(this));
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // As on the UI thread: an unhandled exception is reported, the loop goes on.
                Console.Error.WriteLine("Unhandled exception on the main thread: " + ex);
            }
        }
    }

    private sealed class HostSynchronizationContext(HostDispatcher dispatcher) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => dispatcher.Dispatch(() => d(state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (!dispatcher.IsDispatchRequired) { d(state); return; }
            using var done = new ManualResetEventSlim();
            dispatcher.Dispatch(() => { try { d(state); } finally { done.Set(); } });
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}

internal sealed class HostDispatcherTimer(HostDispatcher dispatcher) : IDispatcherTimer
{
    private Timer? _timer;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => _timer != null;
    public event EventHandler? Tick;

    public void Start()
    {
        Stop();
        _timer = new Timer(_ => dispatcher.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private void OnTick()
    {
        if (_timer == null) return;
        if (!IsRepeating) Stop();
        Tick?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Every thread gets the main thread's dispatcher, as the single UI thread of the app.</summary>
internal sealed class HostDispatcherProvider(HostDispatcher dispatcher) : IDispatcherProvider
{
    public IDispatcher? GetForCurrentThread() => dispatcher;
}
