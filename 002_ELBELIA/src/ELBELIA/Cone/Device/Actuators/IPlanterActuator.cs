using ELBELIA.Devices.Actuators;

namespace ELBELIA.Cone.Device.Actuators
{
    /// <summary>
    /// Marker interface so planter gate actuators can be resolved apart from other gate actuators.
    /// </summary>
    public partial interface IPlanterActuator : IGateActuator
    {
    }
}
