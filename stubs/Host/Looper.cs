// Stand-in for the phone's main thread: one thread runs the UI work (dispatches, timers and the
// continuations of UI handlers) in order, as Android's main looper does, and tells when the app
// is idle.
namespace Tempores.Host;

public sealed class Looper : IDispatcherProvider, IDispatcher
{
    readonly object _gate = new();
    readonly List<(DateTime Due, long Order, Action Work)> _queue = new();
    readonly Thread _thread;
    long _order;
    TimeSpan _passed;
    bool _running;
    int _asyncOperations;

    public Looper()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
        _thread.Start();
    }

    /// <summary>Called for an exception that escapes UI work; an app crash on a phone.</summary>
    public Action<Exception> Crashed { get; set; } = e => { };

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public IDispatcher GetForCurrentThread() => this;

    public bool Dispatch(Action action) => DispatchDelayed(TimeSpan.Zero, action);

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        lock (_gate)
        {
            _queue.Add((Now + delay, _order++, action));
            Monitor.PulseAll(_gate);
        }
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>Runs the function on the main thread and gives its result.</summary>
    public T Invoke<T>(Func<T> function)
    {
        if (!IsDispatchRequired)
            return function();
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() =>
        {
            try { result.SetResult(function()); }
            catch (Exception e) { result.SetException(e); }
        });
        return result.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action action) => Invoke(() => { action(); return 0; });

    /// <summary>The phone's clock, which `wait` moves on.</summary>
    DateTime Now => DateTime.UtcNow + _passed;

    /// <summary>The phone's time passes: work and timers due in that time run.</summary>
    public void Pass(TimeSpan time)
    {
        lock (_gate)
        {
            _passed += time;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>Forgets all queued work and timers, as when the app's process ends.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _queue.Clear();
            _asyncOperations = 0;
        }
    }

    /// <summary>
    /// Idle: no work running or due within the coming second, and no async UI handler still
    /// running, unless the app waits for the user.
    /// </summary>
    public bool IsIdle(bool waitingForUser)
    {
        lock (_gate)
        {
            var soon = Now.AddSeconds(1);
            return !_running && !_queue.Any(q => q.Due <= soon) && (_asyncOperations <= 0 || waitingForUser);
        }
    }

    void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new Context(this));
        while (true)
        {
            Action work;
            lock (_gate)
            {
                while (true)
                {
                    var now = Now;
                    var next = _queue.OrderBy(q => q.Due).ThenBy(q => q.Order).FirstOrDefault();
                    if (next.Work != null && next.Due <= now)
                    {
                        _queue.Remove(next);
                        work = next.Work;
                        _running = true;
                        break;
                    }
                    Monitor.Wait(_gate, next.Work == null ? Timeout.InfiniteTimeSpan : next.Due - now);
                }
            }
            try
            {
                work();
            }
            catch (Exception e)
            {
                Crashed(e);
            }
            lock (_gate)
                _running = false;
        }
    }

    sealed class Context(Looper looper) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => looper.Dispatch(() => d(state));

        public override void Send(SendOrPostCallback d, object? state) => looper.Invoke(() => d(state));

        public override void OperationStarted() => Interlocked.Increment(ref looper._asyncOperations);

        public override void OperationCompleted() => Interlocked.Decrement(ref looper._asyncOperations);

        public override SynchronizationContext CreateCopy() => this;
    }

    sealed class Timer(Looper looper) : IDispatcherTimer
    {
        int _generation;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;

        public void Start()
        {
            IsRunning = true;
            Schedule(++_generation);
        }

        public void Stop()
        {
            IsRunning = false;
            _generation++;
        }

        void Schedule(int generation) => looper.DispatchDelayed(Interval, () =>
        {
            if (!IsRunning || generation != _generation)
                return;
            if (!IsRepeating)
                IsRunning = false;
            Tick?.Invoke(this, EventArgs.Empty);
            if (IsRunning && IsRepeating && generation == _generation)
                Schedule(generation);
        });
    }
}
