// The plot collector the host hands to the GNSS attachment (in the program, another plugin's grain gauge device):
// collection switched on and off, plots and cycles in progress, cycles run and counted, trip cycles asked for.
using ELBELIA.Devices;
using ELBELIA.Devices.Scripting;
using Microsoft.Extensions.Logging;

namespace Embedded.Tests.Gnss;

internal sealed class PlotCollectorStandIn(ILoggerFactory loggerFactory) : Device(loggerFactory), IHMGrainGage, ICycleScriptRunner
{
    private bool _collectionEnabled;
    private int _tripCycles;

    public override string Name => "GrainGageStandIn";
    public bool CollectionEnabled => _collectionEnabled;
    public CollectionMode CollectionMode { get; set; } = CollectionMode.Strip;
    public bool IsCycling { get; set; }
    public bool IsPlotInProgress { get; set; }
    public int TotalObservers => 1;
    public ICycleScriptRunner ScriptRunner => this;
    public int TripCycles => Volatile.Read(ref _tripCycles);
    public int RemoteEnters { get; private set; }

    public event EventHandler<CollectionEnabledChangedArgs>? CollectionEnabledChanged;
    public event EventHandler<CollectionEventArgs>? CycleStarted;
    public event EventHandler<CollectionEventArgs>? CycleCompleted;
    public event EventHandler<ELBELIA.Devices.ErrorEventArgs>? OnPreviewCommandFailed;

    /// <summary>Collection on or off, as the host's collect screen switches it.</summary>
    public void SetCollection(bool enabled)
    {
        var old = _collectionEnabled;
        _collectionEnabled = enabled;
        CollectionEnabledChanged?.Invoke(this, new CollectionEnabledChangedArgs(old, enabled));
    }

    public Task RunTripCycle()
    {
        Interlocked.Increment(ref _tripCycles);
        CycleStarted?.Invoke(this, new CollectionEventArgs(1, TripCycles, false));
        CycleCompleted?.Invoke(this, new CollectionEventArgs(1, TripCycles, false));
        return Task.CompletedTask;
    }

    public Task SimulateRemoteEnter()
    {
        RemoteEnters++;
        return Task.CompletedTask;
    }

    public bool HasRunningOrQueuedCycleScript(CycleScriptType scriptType, int observer) => false;
    public Task StopCollection() => Task.CompletedTask;
    protected override Task<bool> EnableDevice() => Task.FromResult(true);
    protected override Task DisableDevice() => Task.CompletedTask;
}
