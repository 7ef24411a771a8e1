/*
 * Emulator provider for sprayer hardware whose actuator module count can be set.
 */
using ELBELIA.Devices.VCG.Emulator;

namespace ELBELIA.Sprayer.Device.Emulator;

public interface ISprayerHardwareEmulatorProvider : IEmulatorProvider<SprayerHardwareEmulator>
{
    int ActuatorModuleCount { get; set; }
}
