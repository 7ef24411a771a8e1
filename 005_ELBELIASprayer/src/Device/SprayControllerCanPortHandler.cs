using ELBELIA.Devices;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Core;

namespace ELBELIA.Sprayer.Device;


/// <summary>
/// Adapts the sprayer controller to the setup of CAN port injection into the device.
/// DI has no way to store the sprayer controller as the implementation for both the device
/// and the command handler because injection happens in WPF from a scoped service provider 
/// </summary>
[Injectable(InjectAs.Transient)]  
internal class SprayControllerCanPortHandler : IDisposable
{
    ICanPortHost  _canPortHost;   
    ISprayController _sprayController;    

    /// <summary>
    /// Initializes a new instance of the SprayControllerCanPortHandler class which manages the CAN port
    /// communication between the spray controller and the CAN port host.
    /// </summary>
    /// <param name="sprayController">The spray controller instance responsible for processing CAN data.</param>
    /// <param name="canPortHost">The CAN port host instance that manages the CAN port connection.</param>
    public SprayControllerCanPortHandler(ISprayController sprayController, ICanPortHost canPortHost) 
    {
        _sprayController = sprayController;
        _canPortHost = canPortHost;
        // The subscriptions tie this handler to the controller until Dispose removes them, so the
        // controller stops calling into a disposed handler.
        _sprayController.Enabling += OnSprayControllerEnabling;
        _sprayController.Disabling += OnSprayControllerDisabling;
    }

    /// <summary>
    /// Disposes the spray controller by unsubscribing from events and clearing the references
    /// to the spray controller and the CAN port host.
    /// </summary>
    public void Dispose()
    {
        // The creator disposes the handler when the plugin is destroyed and the plugin's container disposes it
        // again: the second call finds the fields cleared and does nothing.
        if (_sprayController is null)
            return;

        _sprayController.Enabling -= OnSprayControllerEnabling;
        _sprayController.Disabling -= OnSprayControllerDisabling;
        _sprayController = null!;
        _canPortHost = null!;
    }

    /// <summary>
    /// Handles the Disabling event of the spray controller by unsubscribing
    /// from the CanDataReceived event of the CanPort in the CAN port host.
    /// </summary>
    /// <param name="sender">The source of the event, typically the spray controller instance.</param>
    /// <param name="e">An AsyncCancelEventArgs instance containing event data.</param>
    private void OnSprayControllerDisabling(object? sender, AsyncCancelEventArgs e)
    {
        var canPort = _canPortHost.CanPort;
        // The port may be absent when disabling; with no port there is nothing to unsubscribe
        // from.
        if (canPort != null)
        {
            // Removal must use the same controller and method as the Enabling subscription so the
            // delegates compare equal and are actually removed.
            canPort.CanDataReceived -= _sprayController.WhenRawCanDataReceived;
        }
    }

    /// <summary>
    /// Handles the Enabling event of the spray controller by subscribing
    /// to the CanDataReceived event of the CanPort in the CAN port host.
    /// </summary>
    /// <param name="sender">The source of the event, typically the spray controller instance.</param>
    /// <param name="e">An AsyncCancelEventArgs instance containing event data.</param>
    private void OnSprayControllerEnabling(object? sender, AsyncCancelEventArgs e)
    {
        // Enabling requires the host to already have a CAN port, as there is no null check here.
        // Enabling twice without Disabling in between subscribes twice, so each frame is delivered
        // twice.
        _canPortHost.CanPort!.CanDataReceived += _sprayController.WhenRawCanDataReceived;
    }
}
