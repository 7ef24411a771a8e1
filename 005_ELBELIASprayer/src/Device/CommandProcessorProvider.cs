/*
 * Creates a command processor over either the sprayer hardware emulator or a serial CAN port,
 * chosen by the firmware device's EnableEmulator flag. The emulator reads Emulator.xml from the
 * configuration root and is given the expected actuator module count; the serial port uses the
 * default port detector. Every call builds a new port and a new processor.
 */
using System.IO;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Sprayer.Device.Emulator;

namespace ELBELIA.Sprayer.Device
{
  public class CommandProcessorProvider : ICommandProcessorProvider
  {
    private readonly string _configurationRoot;
    private readonly IDeviceLoggerProvider _deviceLoggerProvider;
    private readonly IVCGFirmwareDevice _firmwareDevice;

    public CommandProcessorProvider(IVCGFirmwareDevice firmwareDevice, IDeviceLoggerProvider deviceLoggerProvider, string configurationRoot)
    {
      _firmwareDevice = firmwareDevice;
      _deviceLoggerProvider = deviceLoggerProvider;
      _configurationRoot = configurationRoot;
    }

    public IVCGCommandProcessor CreateCommandProcessor(int expectedActuatorModuleCount)
    {
      var configPath = Path.Combine(_configurationRoot, "Emulator.xml");

      ICanPort canPort;

      if (_firmwareDevice.EnableEmulator)
      {
        canPort = new SprayerHardwareEmulator(configPath,
                                              _deviceLoggerProvider.GetDeviceLogger("EMU"),
                                              expectedActuatorModuleCount
                                             );
      }
      else
      {
        canPort = new SerialCanPort(_deviceLoggerProvider.GetDeviceLogger("CAN"), new DefaultCanPortDetector(), null);
      }

      // The processor is bound to the firmware device and the chosen port, and it logs through the
      // "CAN" device logger in both the emulator and serial cases.
      return new VCGCommandProcessor(_firmwareDevice, _deviceLoggerProvider.GetDeviceLogger("CAN"), canPort);
    }
  }
}
