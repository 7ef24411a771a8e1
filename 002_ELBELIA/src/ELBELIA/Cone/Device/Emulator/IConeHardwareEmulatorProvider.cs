using ELBELIA.Devices.VCG.Emulator;

namespace ELBELIA.Cone.Device.Emulator
{
    /// <summary>
    /// Builds the cone's hardware emulator for the CAN port provider when the device is enabled on its emulator.
    /// </summary>
    public interface IConeHardwareEmulatorProvider : IEmulatorProvider<ConeHardwareEmulator>
    {
    }
}
