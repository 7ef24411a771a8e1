/*
 * Builds sprayer hardware emulators from stored settings. Each Create call returns a new emulator
 * whose storage path is Emulator.xml under the configuration root and whose module count is the
 * current ActuatorModuleCount.
 */
using ELBELIA.Devices.VCG.Emulator;
using DorneBex.Core.Timers;
using Microsoft.Extensions.Logging;
using System.IO;

namespace ELBELIA.Sprayer.Device.Emulator
{
    public class SprayerHardwareEmulatorProvider : ISprayerHardwareEmulatorProvider, IEmulatorProvider<SprayerHardwareEmulator>
    {
        readonly string _configurationRoot;
        readonly ILoggerFactory _loggerFactory;
        readonly ITimerProvider _timerProvider;

        public SprayerHardwareEmulatorProvider(
            string configurationRoot,
            ITimerProvider timerProvider,
            ILoggerFactory loggerFactory)
        {
            _configurationRoot = configurationRoot;
            _timerProvider = timerProvider;
            _loggerFactory = loggerFactory;
        }

        public SprayerHardwareEmulator Create()
        {
            var storagePath = Path.Combine(_configurationRoot, "Emulator.xml");
            return new SprayerHardwareEmulator(storagePath, _loggerFactory, ActuatorModuleCount, _timerProvider);
        }

        /// <summary>
        /// Read at each Create call, so a change affects only emulators created afterwards; it
        /// starts at 0.
        /// </summary>
        public int ActuatorModuleCount { get; set; }
    }
}
