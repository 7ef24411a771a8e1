/*
 * Declares a factory that builds the set of actuator modules.
 */
using System.Collections.Generic;
using ELBELIA.Devices.VCG;

namespace ELBELIA.Sprayer.Device
{
    public interface IActuatorModuleProvider
    {
        IReadOnlyList<IActuatorModule> CreateActuatorModules();
    }
}
