using ELBELIA.Devices;

namespace ELBELIA.Sprayer.Device
{
    /// <summary>
    /// Disposing the host also ends ownership of its CAN port.
    /// </summary>
    public interface ICanPortHost : System.IDisposable
    {
        /// <summary>
        /// Gets the active CAN port.
        /// </summary>
        ICanPort CanPort { get; }
    }
}
