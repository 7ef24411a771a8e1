/*
 * Extends the VCG firmware device with the cone's actuator list and named actuators, an enabled
 * flag, the actuator module and an async settings sync.
 */
namespace ELBELIA.Cone.Device
{
    using ELBELIA.Cone.Device.Actuators;
    using ELBELIA.Devices;
    using ELBELIA.Devices.VCG;
    using ELBELIA.Devices.VCG.Commands;

    public interface IConeFirmwareDevice : IVCGFirmwareDevice
    {
        IReadOnlyList<IPlanterActuator> Actuators { get; }

        IPlanterActuator AlleyActuator { get; }

        IPlanterActuator ConeActuator { get; }

        bool IsEnabled { get; }

        IActuatorModule PlanterActuatorModule { get; }

        IPlanterActuator SplitterActuator { get; }

        Task SyncSettings();
    }
}
