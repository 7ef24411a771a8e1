/*
 * Spray controller contract. Enable and Disable raise cancellable async Enabling and Disabling
 * events. Other members cover pausing and resuming the spray, a manual cycle, a raw CAN data
 * handler, and notices when the next plot changes or when spraying or the next plot is aborted.
 */
using ELBELIA.Gnss.Plugin;
using ELBELIA.Alta.Gnss;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;

namespace ELBELIA.Sprayer.Device;

public interface ISprayController : IDeviceModule
{
    event EventHandler NextPlotAborted;
    event EventHandler<SpatialPlotChangedEventArgs> NextPlotChanged;
    event EventHandler SprayAborted;
    event EventHandler<AsyncCancelEventArgs> Enabling;
    event EventHandler<AsyncCancelEventArgs> Disabling;

    SpatialPlot GpsPlot { get; }
    bool IsEnabled { get; }

    Task Enable();
    Task Disable();
    Task HandleManualCycle();
    void WhenRawCanDataReceived(object sender, CanDataReceivedEventArgs args);
    void ResumeSpray();
    void PauseSpray();
}
