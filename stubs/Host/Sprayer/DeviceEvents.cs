// Stands in for the host's device warning event arguments (ELBELIA.Devices.WarningEventArgs): a message a device
// reports to the user without stopping.
namespace ELBELIA.Devices
{
    public class WarningEventArgs : EventArgs
    {
        public WarningEventArgs(string message) => Message = message;

        public string Message { get; }
    }
}
