using ELBELIA.Devices;
using ELBELIA.Devices.VCG.Commands;

namespace ELBELIA.Sprayer.Device
{
    /// <summary>
    /// Extends the port host, so the command processor and the CAN port share one owner and one
    /// Dispose.
    /// </summary>
    public interface ICommandProcessorHost : ICanPortHost
    {
        /// <summary>
        /// Gets the command processor owned by the host.
        /// </summary>
        IVCGCommandProcessor CommandProcessor { get; }

        /// <summary>
        /// Takes the expected actuator module count along with the registry when activating.
        /// </summary>
        void ActivateAndEnable(IVCGCommandRegistry commandRegistry, int expectedActuatorModuleCount);
        void Disable();
        /// <summary>
        /// Returns the error arguments built for the failed command rather than raising an event.
        /// </summary>
        ErrorEventArgs NotifyCommandFailed(IVCGCommand command);
        /// <summary>
        /// Processes an error reported by the CAN port.
        /// </summary>
        /// <param name="errorArgs">CAN error arguments.</param>
        void ProcessCanError(CanErrorReceivedEventArgs errorArgs);
    }
}
