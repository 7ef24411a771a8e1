/*
 * Builds a hardware emulator that keeps its state at the given storage path and registers one
 * emulated cone actuator module, numbered 1, driven by the supplied timer provider.
 */
using ELBELIA.Devices.VCG.Emulator;
using Microsoft.Extensions.Logging;
using DorneBex.Core.Timers;
using ELBELIA.Devices.VCG.Emulator.H2;

namespace ELBELIA.Cone.Device.Emulator
{
    public class ConeHardwareEmulator : ELBELIA.Devices.VCG.Emulator.Emulator
    {
        public ConeHardwareEmulator(string storagePath, ILoggerFactory loggerFactory, ITimerProvider timerProvider)
            : base(storagePath, loggerFactory)
        {
            RegisterModule(new EmulatedConeActuatorModule(1, this, timerProvider, loggerFactory));
        }
    }
}
