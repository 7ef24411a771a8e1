// Stand-in for another program's device: the host's grain gauge (IHMGrainGage), the plot collector the GNSS attachment
// trips. The host switches its collection on and off; each trip cycle it is asked for, and each remote enter (the plot's
// flush cycle), is run (its cycle started and completed) and counted. It weighs nothing.
using ELBELIA.Devices.Scripting;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices
{
    public sealed class GrainGageStandIn(ILoggerFactory loggerFactory) : Device(loggerFactory), IHMGrainGage, ICycleScriptRunner
    {
        private bool _collectionEnabled;
        private int _tripCycles;
        private int _remoteEnters;

        public override string Name => "GrainGageStandIn";
        public bool CollectionEnabled => _collectionEnabled;
        public CollectionMode CollectionMode { get; set; } = CollectionMode.Strip;
        public bool IsCycling { get; set; }
        public bool IsPlotInProgress { get; set; }
        public int TotalObservers => 1;
        public ICycleScriptRunner ScriptRunner => this;
        public int TripCycles => Volatile.Read(ref _tripCycles);
        public int RemoteEnters => Volatile.Read(ref _remoteEnters);

        public event EventHandler<CollectionEnabledChangedArgs>? CollectionEnabledChanged;
        public event EventHandler<CollectionEventArgs>? CycleStarted;
        public event EventHandler<CollectionEventArgs>? CycleCompleted;
        public event EventHandler<ErrorEventArgs>? OnPreviewCommandFailed;

        /// <summary>Collection on or off, as the host's collect screen switches it.</summary>
        public void SetCollection(bool enabled)
        {
            var old = _collectionEnabled;
            _collectionEnabled = enabled;
            CollectionEnabledChanged?.Invoke(this, new CollectionEnabledChangedArgs(old, enabled));
        }

        /// <summary>A distance trip: a cycle within the plot.</summary>
        public Task RunTripCycle()
        {
            Interlocked.Increment(ref _tripCycles);
            return Cycle(false);
        }

        /// <summary>The cab's enter: the plot's last cycle, which flushes the plot.</summary>
        public Task SimulateRemoteEnter()
        {
            Interlocked.Increment(ref _remoteEnters);
            return Cycle(true);
        }

        private Task Cycle(bool flush)
        {
            var cycle = TripCycles + RemoteEnters;
            CycleStarted?.Invoke(this, new CollectionEventArgs(1, cycle, flush));
            CycleCompleted?.Invoke(this, new CollectionEventArgs(1, cycle, flush));
            return Task.CompletedTask;
        }

        public bool HasRunningOrQueuedCycleScript(CycleScriptType scriptType, int observer) => false;
        public Task StopCollection() => Task.CompletedTask;
        protected override Task<bool> EnableDevice() => Task.FromResult(true);
        protected override Task DisableDevice() => Task.CompletedTask;
    }
}
