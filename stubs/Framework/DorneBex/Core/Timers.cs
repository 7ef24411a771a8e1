// Stand-in for the maker's precise timers (DorneBex.Core.Timers): periodic and one-shot timers driven by a
// dedicated thread and the high-resolution stopwatch, and the clock they share.
using System.Diagnostics;

namespace DorneBex.Core.Timers
{
    public class TimerEventArgs : EventArgs
    {
        public TimerEventArgs(long ticks, DateTime utcNow)
        {
            Ticks = ticks;
            UtcNow = utcNow;
        }

        /// <summary>Stopwatch ticks when the timer fired.</summary>
        public long Ticks { get; }

        public DateTime UtcNow { get; }
    }

    public interface IPrecisePeriodicTimer : IDisposable
    {
        bool IsRunning { get; }

        void Start();

        void Stop();
    }

    public interface IPreciseOneShotTimer : IDisposable
    {
        bool IsRunning { get; }

        void Start(TimeSpan dueTime);

        void Stop();
    }

    public interface IPreciseTimerProvider
    {
        /// <summary>Current stopwatch ticks (<see cref="Stopwatch.Frequency"/> per second).</summary>
        long Ticks { get; }

        DateTime UtcNow { get; }

        IPrecisePeriodicTimer CreatePrecisePeriodicTimer(Action<TimerEventArgs> callback, TimeSpan period);

        IPreciseOneShotTimer CreatePreciseOneShotTimer(Action<TimerEventArgs> callback);
    }

    /// <summary>Timers on their own background threads, woken at their due stopwatch tick.</summary>
    public class PreciseTimerProvider : IPreciseTimerProvider
    {
        private static readonly DateTime StartUtc = DateTime.UtcNow;
        private static readonly long StartTicks = Stopwatch.GetTimestamp();

        public long Ticks => Stopwatch.GetTimestamp();

        public DateTime UtcNow => StartUtc.AddSeconds((Stopwatch.GetTimestamp() - StartTicks) / (double)Stopwatch.Frequency);

        public IPrecisePeriodicTimer CreatePrecisePeriodicTimer(Action<TimerEventArgs> callback, TimeSpan period) =>
            new PeriodicTimer(this, callback, period);

        public IPreciseOneShotTimer CreatePreciseOneShotTimer(Action<TimerEventArgs> callback) => new OneShotTimer(this, callback);

        private abstract class TimerBase : IDisposable
        {
            private readonly PreciseTimerProvider _provider;
            private readonly Action<TimerEventArgs> _callback;
            private readonly object _sync = new();
            private CancellationTokenSource? _run;

            protected TimerBase(PreciseTimerProvider provider, Action<TimerEventArgs> callback)
            {
                _provider = provider;
                _callback = callback;
            }

            public bool IsRunning
            {
                get
                {
                    lock (_sync)
                        return _run is not null;
                }
            }

            protected void Run(TimeSpan firstDue, TimeSpan? period)
            {
                CancellationTokenSource run;
                lock (_sync)
                {
                    _run?.Cancel();
                    run = _run = new CancellationTokenSource();
                }

                var thread = new Thread(() => Loop(run, firstDue, period)) { IsBackground = true, Name = GetType().Name };
                thread.Start();
            }

            private void Loop(CancellationTokenSource run, TimeSpan firstDue, TimeSpan? period)
            {
                var due = Stopwatch.GetTimestamp() + (long)(firstDue.TotalSeconds * Stopwatch.Frequency);
                while (!run.IsCancellationRequested)
                {
                    var wait = (due - Stopwatch.GetTimestamp()) / (double)Stopwatch.Frequency;
                    if (wait > 0.002)
                    {
                        run.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(wait - 0.001));
                        continue;
                    }

                    while (Stopwatch.GetTimestamp() < due)
                        Thread.SpinWait(50);
                    if (run.IsCancellationRequested)
                        break;

                    if (period is null)
                    {
                        lock (_sync)
                        {
                            if (_run == run)
                                _run = null;
                        }
                    }

                    _callback(new TimerEventArgs(_provider.Ticks, _provider.UtcNow));
                    if (period is null)
                        break;
                    due += (long)(period.Value.TotalSeconds * Stopwatch.Frequency);
                }
            }

            public void Stop()
            {
                lock (_sync)
                {
                    _run?.Cancel();
                    _run = null;
                }
            }

            public void Dispose() => Stop();
        }

        private sealed class PeriodicTimer : TimerBase, IPrecisePeriodicTimer
        {
            private readonly TimeSpan _period;

            public PeriodicTimer(PreciseTimerProvider provider, Action<TimerEventArgs> callback, TimeSpan period) : base(provider, callback) =>
                _period = period;

            public void Start() => Run(_period, _period);
        }

        private sealed class OneShotTimer : TimerBase, IPreciseOneShotTimer
        {
            public OneShotTimer(PreciseTimerProvider provider, Action<TimerEventArgs> callback) : base(provider, callback)
            {
            }

            public void Start(TimeSpan dueTime) => Run(dueTime, null);
        }
    }
}
