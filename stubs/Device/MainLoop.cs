// Part of the phone stand-in: the app's main thread, one loop that runs posted work and timers,
// as the platform's UI thread does.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace MyStop.Device;

public sealed class MainLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> queue = new();
    readonly Thread thread;
    int pending;

    /// <summary>Runs after each piece of work, on the main thread.</summary>
    public event Action? Idle;

    public MainLoop()
    {
        thread = new Thread(Run) { IsBackground = true, Name = "main" };
        thread.Start();
    }

    public bool IsMainThread => Thread.CurrentThread == thread;

    /// <summary>True while posted work is waiting or running.</summary>
    public bool IsBusy => Volatile.Read(ref pending) > 0;

    public void Post(Action action)
    {
        Interlocked.Increment(ref pending);
        queue.Add(action);
    }

    public override void Post(SendOrPostCallback d, object? state) => Post(() => d(state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (IsMainThread)
        {
            d(state);
            return;
        }
        InvokeAsync(() => d(state)).GetAwaiter().GetResult();
    }

    public override SynchronizationContext CreateCopy() => this;

    public Task InvokeAsync(Action action)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try
            {
                action();
                done.SetResult();
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        });
        return done.Task;
    }

    void Run()
    {
        SetSynchronizationContext(this);
        foreach (var action in queue.GetConsumingEnumerable())
        {
            Run(action);
            if (Interlocked.Decrement(ref pending) == 0 && Idle != null)
            {
                Run(Idle);
            }
        }
    }

    static void Run(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // The exception is printed and the loop goes on, whereas an unhandled exception on
            // Android's UI thread ends the app.
            Console.Error.WriteLine("[main thread] " + ex);
        }
    }

    bool IDispatcher.IsDispatchRequired => !IsMainThread;

    bool IDispatcher.Dispatch(Action action)
    {
        Post(action);
        // Always reports success, with no check that the loop is still running.
        return true;
    }

    bool IDispatcher.DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Post(action), TaskScheduler.Default);
        return true;
    }

    IDispatcherTimer IDispatcher.CreateTimer() => new Timer(this);

    IDispatcher? IDispatcherProvider.GetForCurrentThread() => this;

    sealed class Timer(MainLoop loop) : IDispatcherTimer
    {
        System.Threading.Timer? timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            timer = new System.Threading.Timer(_ => loop.Post(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        void OnTick()
        {
            if (!IsRepeating)
            {
                Stop();
            }
            Tick?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
