/*
 * Narrows the generic module provider to sprayer actuator modules.
 */
namespace ELBELIA.Sprayer.Device.Actuators;

using System.Collections.Generic;
using ELBELIA.Devices.VCG;

public interface ISprayerActuatorModuleProvider : IActuatorModuleProvider<ISprayerActuatorModule>
{
    public IReadOnlyList<ISprayerActuatorModule> CreateActuatorModules();
}
