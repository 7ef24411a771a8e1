// Stands in for the maker library's timer provider (DorneBex.Core.Timers.ITimerProvider): the clock the devices
// read and one-shot timers whose elapsed event can be awaited, over the system clock and System.Threading.Timer.
namespace DorneBex.Core.Timers
{
    public interface ITimerProvider
    {
        DateTime Now { get; }

        IOneShotTimer CreateOneShotTimer();
    }

    /// <summary>A timer that fires once per Start; its elapsed event stays set until it is started again.</summary>
    public interface IOneShotTimer : IDisposable
    {
        TimerElapsedEvent ElapsedEvent { get; }

        void Start(TimeSpan dueTime);

        void Stop();
    }

    /// <summary>Set when a timer elapses; awaitable.</summary>
    public sealed class TimerElapsedEvent
    {
        private volatile TaskCompletionSource _signal = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool IsSet => _signal.Task.IsCompleted;

        public void Set() => _signal.TrySetResult();

        public void Reset()
        {
            if (_signal.Task.IsCompleted)
            {
                _signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        public Task WaitAsync(CancellationToken cancellationToken = default) => _signal.Task.WaitAsync(cancellationToken);
    }

    public class TimerProvider : ITimerProvider
    {
        public DateTime Now => DateTime.Now;

        public IOneShotTimer CreateOneShotTimer() => new OneShotTimer();

        private sealed class OneShotTimer : IOneShotTimer
        {
            private readonly Timer _timer;

            public OneShotTimer() => _timer = new Timer(_ => ElapsedEvent.Set());

            public TimerElapsedEvent ElapsedEvent { get; } = new();

            public void Start(TimeSpan dueTime)
            {
                ElapsedEvent.Reset();
                _timer.Change(dueTime, Timeout.InfiniteTimeSpan);
            }

            public void Stop() => _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

            public void Dispose() => _timer.Dispose();
        }
    }
}
