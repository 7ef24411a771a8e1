// Stand-in for the maker's progress reporting (DorneBex.Mvvm.ViewModel): a progress fraction, the notifier a long
// task reports its status and progress to (the progress overlay, ProgressMessage, is one), and a splitter that
// hands each part of the task its own share of the progress. Called members only.
namespace DorneBex.Mvvm.ViewModel
{
    /// <summary>How far a task has got, from 0 (none) to 1 (complete).</summary>
    public readonly record struct Progress(double Fraction)
    {
        public static Progress None => new(0);

        public static Progress Complete => new(1);
    }

    /// <summary>Where a task reports its status text and its progress.</summary>
    public interface IProgressNotifier
    {
        void UpdateStatus(string status);

        void UpdateProgress(Progress progress);
    }

    /// <summary>A notifier that drops what it is told.</summary>
    public sealed class NoOpProgressNotifier : IProgressNotifier
    {
        public void UpdateStatus(string status)
        {
        }

        public void UpdateProgress(Progress progress)
        {
        }
    }

    /// <summary>
    /// Splits a task's progress into parts of equal weight: each <see cref="Split" /> is one part, and the parent is
    /// told the mean of the parts' progress. Status text goes straight to the parent.
    /// </summary>
    public sealed class ProgressSplitter : IDisposable
    {
        private readonly IProgressNotifier _parent;
        private readonly List<Part> _parts = new();
        private bool _disposed;

        public ProgressSplitter(IProgressNotifier parent) => _parent = parent;

        public IProgressNotifier Split()
        {
            var part = new Part(this);
            lock (_parts)
                _parts.Add(part);
            return part;
        }

        private void Report()
        {
            double fraction;
            lock (_parts)
            {
                if (_disposed || _parts.Count == 0)
                    return;
                fraction = _parts.Average(p => p.Progress.Fraction);
            }

            _parent.UpdateProgress(new Progress(fraction));
        }

        public void Dispose()
        {
            lock (_parts)
                _disposed = true;
        }

        private sealed class Part : IProgressNotifier
        {
            private readonly ProgressSplitter _owner;

            public Part(ProgressSplitter owner) => _owner = owner;

            public Progress Progress { get; private set; } = Progress.None;

            public void UpdateStatus(string status) => _owner._parent.UpdateStatus(status);

            public void UpdateProgress(Progress progress)
            {
                Progress = progress;
                _owner.Report();
            }
        }
    }
}
