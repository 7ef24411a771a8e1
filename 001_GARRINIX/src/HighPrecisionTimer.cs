using System;
using System.Diagnostics;
using System.Threading;

namespace GARRINIX
{
    /// <summary>
    /// A periodic timer that calls back on its own background thread, timed from a stopwatch so
    /// ticks do not drift. It sleeps until about 2 ms before each tick and spins for the rest.
    /// A tick that overruns the period pushes the next one on rather than firing a burst.
    /// </summary>
    public class HighPrecisionTimer : IHighPrecisionTimer
    {
        private const int SpinThresholdMs = 2;

        private readonly Action<object> _callback;
        private readonly object _lock = new object();
        private readonly int _period;
        private readonly object _state;
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private ManualResetEventSlim _stopEvent;

        /// <param name="period">The period in milliseconds.</param>
        /// <param name="callback">Called on the timer thread on every tick.</param>
        /// <param name="state">Passed to <paramref name="callback" />.</param>
        public HighPrecisionTimer(int period, Action<object> callback, object state)
        {
            _period = period;
            _callback = callback;
            _state = state;
        }

        public TimeSpan Elapsed => _stopwatch.Elapsed;

        public long ElapsedMilliseconds => _stopwatch.ElapsedMilliseconds;

        public bool IsDisposed { get; private set; }

        public bool IsRunning => _stopEvent != null;

        /// <summary>
        /// The aimed-for precision of a tick in milliseconds.
        /// </summary>
        public int Precision => 1;

        public void Dispose()
        {
            Stop();
            IsDisposed = true;
        }

        /// <summary>
        /// Starts ticking; the first tick comes one period from now. Does nothing while running.
        /// </summary>
        public void Start()
        {
            if (IsDisposed) throw new ObjectDisposedException(nameof(HighPrecisionTimer));

            lock (_lock)
            {
                if (_stopEvent != null) return;

                var stopEvent = new ManualResetEventSlim(false);
                _stopEvent = stopEvent;
                _stopwatch.Restart();
                var thread = new Thread(() => Run(stopEvent))
                {
                    IsBackground = true,
                    Name = "HighPrecisionTimer",
                    Priority = ThreadPriority.AboveNormal
                };
                thread.Start();
            }
        }

        /// <summary>
        /// Stops ticking. It does not wait for a callback in progress, so it may be called from
        /// the callback or while holding a lock the callback takes.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                var stopEvent = _stopEvent;
                if (stopEvent == null) return;

                _stopEvent = null;
                stopEvent.Set();
                _stopwatch.Stop();
            }
        }

        private void Run(ManualResetEventSlim stopEvent)
        {
            var clock = Stopwatch.StartNew();
            long nextTick = _period;

            while (!stopEvent.IsSet)
            {
                var remaining = nextTick - clock.ElapsedMilliseconds;
                if (remaining > SpinThresholdMs)
                {
                    // Woken early by Stop.
                    if (stopEvent.Wait((int)(remaining - SpinThresholdMs))) break;
                    continue;
                }

                while (clock.Elapsed.TotalMilliseconds < nextTick)
                {
                    Thread.SpinWait(20);
                }

                if (stopEvent.IsSet) break;

                _callback(_state);

                nextTick += _period;
                var now = clock.ElapsedMilliseconds;
                if (nextTick <= now)
                {
                    // Missed ticks are dropped; the next one is a full period away.
                    nextTick = now + _period;
                }
            }
        }
    }
}
