/*
 * Declares an enableable cone controller module with cancellable enable and disable events, a
 * manual-cycle trigger and a raw CAN data handler.
 */
namespace ELBELIA.Cone.Device
{
    using ELBELIA.Devices;

    public interface IConeController : IDeviceModule, IEnableable
    {
        bool IsEnabled { get; }

        event EventHandler<AsyncCancelEventArgs> Enabling;

        event EventHandler<AsyncCancelEventArgs> Disabling;

        void HandleManualCycle();

        void WhenRawCanDataReceived(object sender, CanDataReceivedEventArgs args);
    }
}
