/*
 * Emulates a cone actuator module. When actuator configuration is loaded, it copies the open and
 * close transition times from a configuration list onto each emulated actuator, picking the list
 * entry from the low four bits of the actuator's id.
 */
using ELBELIA.Devices.VCG.Emulator.ActuatorDevice;
using ELBELIA.Devices.VCG.Emulator;
using Microsoft.Extensions.Logging;
using DorneBex.Core.Timers;
using ELBELIA.Devices.VCG.Emulator.H2;

namespace ELBELIA.Cone.Device.Emulator
{
    public class EmulatedConeActuatorModule : EmulatedActuatorModule
    {

        public EmulatedConeActuatorModule(int actuatorModuleNumber, 
                                                Devices.VCG.Emulator.Emulator parent,
                                                ITimerProvider timerProvider,
                                                ILoggerFactory loggerFactory)
            : base(actuatorModuleNumber, parent, timerProvider, loggerFactory)
        {
        }

        protected override void LoadActuatorConfiguration()
        {
            foreach(var actuatorController in Actuators)
            {
                // Masking with 0x0F keeps the low nibble, and subtracting one turns that 1-based
                // number into a list index: for example, id 0x23 masks to 3 and reads entry 2.
                var config = ActuatorConfiguration[(actuatorController.VCGActuatorId & 0x0F) -1];
                actuatorController.OpenTransitionTime = config.OpenTransitionTime;
                actuatorController.CloseTransitionTime = config.CloseTransitionTime;
            }
        }
    }
}
