// Device stand-in: the phone's one UI thread, with MAUI's dispatcher and timers posting to it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace RenbeMex.Device;

public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private int _pending;

    public UiThread(Action<Exception> failed)
    {
        _thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var work in _queue.GetConsumingEnumerable())
            {
                try { work(); }
                catch (Exception ex) { failed(ex); }
                finally
                {
                    LastWork = DateTime.UtcNow;
                    Interlocked.Decrement(ref _pending);
                }
            }
        }) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public DateTime LastWork { get; private set; } = DateTime.UtcNow;
    public bool IsIdle => Volatile.Read(ref _pending) == 0;
    public bool IsCurrent => Thread.CurrentThread == _thread;

    public override void Post(SendOrPostCallback callback, object state)
    {
        Interlocked.Increment(ref _pending);
        _queue.Add(() => callback(state));
    }

    /// <summary>
    /// SynchronizationContext's own Send runs the callback on the calling thread; this one runs it
    /// on the UI thread and blocks until it ends, or runs it at once when already there.
    /// </summary>
    public override void Send(SendOrPostCallback callback, object state) => Invoke(() => callback(state));

    /// <summary>
    /// The base CreateCopy returns a new plain SynchronizationContext; this returns the same
    /// instance, so copies still post to the UI thread.
    /// </summary>
    public override SynchronizationContext CreateCopy() => this;

    public T Invoke<T>(Func<T> work)
    {
        if (IsCurrent) return work();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(_ =>
        {
            try { done.SetResult(work()); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        return done.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action work) => Invoke<object>(() => { work(); return null; });

    public bool IsDispatchRequired => !IsCurrent;

    public bool Dispatch(Action action)
    {
        Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    public IDispatcher GetForCurrentThread() => this;

    private sealed class UiTimer : IDispatcherTimer
    {
        private readonly UiThread _ui;
        private Timer _timer;

        public UiTimer(UiThread ui)
        {
            _ui = ui;
        }

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ => _ui.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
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
}
