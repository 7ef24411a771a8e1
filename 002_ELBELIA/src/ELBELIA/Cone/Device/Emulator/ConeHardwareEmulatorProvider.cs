/*
 * Creates cone hardware emulators whose storage file is Emulator.xml under a configuration root
 * fixed at construction. Each Create call returns a new emulator that shares the provider's logger
 * factory and timer provider.
 */
using System.IO;
using ELBELIA.Devices.VCG.Emulator;
using Microsoft.Extensions.Logging;

using DorneBex.Core.Timers;

namespace ELBELIA.Cone.Device.Emulator
{
    public class ConeHardwareEmulatorProvider: IConeHardwareEmulatorProvider
    {
        private readonly string _configurationRoot;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ITimerProvider _timerProvider;

        public ConeHardwareEmulatorProvider(string configurationRoot, ITimerProvider timerProvider, ILoggerFactory loggerFactory)
        {
            _configurationRoot = configurationRoot;
            _timerProvider = timerProvider;
            _loggerFactory = loggerFactory;
        }

        public ConeHardwareEmulator Create()
        {
            // The file name is fixed and relative, so the result sits directly in the root; if the
            // root is empty, Path.Combine yields just Emulator.xml.
            var emulatorPath = Path.Combine(_configurationRoot, "Emulator.xml");
            return new ConeHardwareEmulator(emulatorPath, _loggerFactory, _timerProvider);
        }
    }
}
