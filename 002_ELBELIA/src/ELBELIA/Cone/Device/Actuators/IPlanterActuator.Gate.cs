/*
 * Extends the gate actuator and VCG command contracts with on/off state and pending flags, plus
 * async commands to switch and refresh settings.
 */
namespace ELBELIA.Cone.Device.Actuators
{
    using ELBELIA.Devices.VCG.Commands;
    using IActuator = ELBELIA.Devices.Actuators.IGateActuator;

    public partial interface IPlanterActuator : IActuator, IVCGActuatorCommands
    {
        bool IsOff { get; }

        bool IsOffPending { get; }

        bool IsOn { get; }

        bool IsOnPending { get; }

        Task ForceInvalidateSettings();

        Task TurnOff();

        Task TurnOn();
    }
}
