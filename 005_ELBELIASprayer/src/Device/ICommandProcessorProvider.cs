/*
 * Declares a factory that creates a command processor, given the expected actuator module count.
 */
using ELBELIA.Devices.VCG.Commands;

namespace ELBELIA.Sprayer.Device
{
    public interface ICommandProcessorProvider
    {
        IVCGCommandProcessor CreateCommandProcessor(int expectedActuatorModuleCount);
    }
}
