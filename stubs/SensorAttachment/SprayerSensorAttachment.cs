// Stand-in for another plugin's device: the sprayer's sensor attachment (ISprayerAttachment). While it is attached,
// the sprayer reads its pressure and flow sensors on the actuator modules' digital inputs and saves each plot's sensor
// data; the attachment itself adds no data, and its collector hooks do nothing.
using ELBELIA.Devices;
using ELBELIA.Devices.Scripting;
using ELBELIA.Sprayer.Device;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Sprayer.Attachment;

public sealed class SprayerSensorAttachment(ILoggerFactory loggerFactory) : ELBELIA.Devices.Device(loggerFactory), ISprayerAttachment
{
    public override string Name => "SprayerSensorAttachment";

    public IPlotCollector? AttachedParent { get; private set; }

    public Task AttachToCollector(IPlotCollector collector)
    {
        AttachedParent = collector;
        return Task.CompletedTask;
    }

    public Task DetachFromCollector(IPlotCollector collector)
    {
        AttachedParent = null;
        return Task.CompletedTask;
    }

    public Task PreCycleHook(int observer, int cycle, int completedCycles, bool flush) => Task.CompletedTask;
    public Task PostCycleHook(int observer, int cycle, int completedCycles, bool flush) => Task.CompletedTask;
    public Task CompleteCycle(int observer, int cycle, int completedCycles, bool flush) => Task.CompletedTask;
    public Task PrePlotHook(int observer, int currentCycle, int cyclesCompleted) => Task.CompletedTask;
    public Task PostPlotHook(int observer, int currentCycle, int completedCycles) => Task.CompletedTask;
    public Task CompletePlot(int observer, int currentCycle, int completedCycles) => Task.CompletedTask;
    public Task PreScriptHook(int observer, CycleScriptType scriptType) => Task.CompletedTask;

    public Task PostScriptHook(int observer, CycleScriptType scriptType, DeviceScriptStatus scriptStatus, int errorCode, Exception? exception) =>
        Task.CompletedTask;

    protected override Task<bool> EnableDevice() => Task.FromResult(true);

    protected override Task DisableDevice() => Task.CompletedTask;
}
