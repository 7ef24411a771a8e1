/*
 * Forwards raw CAN data from the host's current port to the cone controller only while the
 * controller is enabled: enabling subscribes the controller's receive method to the port's event,
 * and disabling removes it. Dispose detaches both handlers and drops the references.
 */
using ELBELIA.Devices;
using ELBELIA.Devices.VCG.Commands;

namespace ELBELIA.Cone.Device;

class ConeControllerCanPortHandler : IDisposable
{
    public ConeControllerCanPortHandler(IConeController coneController, ICanPortHost canPortHost)
    {
        _coneController = coneController;
        _canPortHost = canPortHost;

        _coneController.Enabling += OnConeControllerEnabling;
        _coneController.Disabling += OnConeControllerDisabling;
    }
    ICanPortHost? _canPortHost;
    IConeController? _coneController;

    public void Dispose()
    {
        _coneController!.Enabling -= OnConeControllerEnabling;
        _coneController!.Disabling -= OnConeControllerDisabling;
        _coneController = null;
        _canPortHost = null;
    }

    private void OnConeControllerDisabling(object? sender, AsyncCancelEventArgs e)
    {
        // When the host has no port at disabling time, there is no subscription to remove, so this
        // step is skipped.
        if (_canPortHost!.CanPort is { } canPort)
        {
            canPort.CanDataReceived -= _coneController!.WhenRawCanDataReceived;
        }
    }
    private void OnConeControllerEnabling(object? sender, AsyncCancelEventArgs e)
    {
        _canPortHost!.CanPort.CanDataReceived += _coneController!.WhenRawCanDataReceived;
    }
}
