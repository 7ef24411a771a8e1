/*
 * Builds three actuator module objects for CAN addresses 0x40–0x42, numbered 1 to 3. Each one
 * starts disabled and has HaltOnLimitSwitchTimeout unregistered. Every call returns a new list
 * sorted by address.
 */
namespace ELBELIA.Sprayer.Device.Actuators
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Scripting.Utils;
    using Devices.Properties;
    using Devices.VCG;
    using Utilities;

    public class ActuatorModuleProvider : IActuatorModuleProvider
    {
        private readonly IVCGFirmwareDevice _firmwareDevice;

        public ActuatorModuleProvider(IVCGFirmwareDevice firmwareDevice)
        {
            _firmwareDevice = firmwareDevice;
        }
        
        /// <inheritdoc />
        public IReadOnlyList<ISprayerActuatorModule> CreateActuatorModules()
        {
            IList<ISprayerActuatorModule> createModules = new List<ISprayerActuatorModule>();

            byte moduleAddress = 0x40; // Range is 0x40-0x42 (64-66).
            byte moduleNumber = 1; // 1 to 3

            // The loop runs for 0x40, 0x41 and 0x42 and stops before the byte counters could wrap.
            while (moduleAddress <= 0x42)
            {
                var module = new SprayerActuatorModule(
                    _firmwareDevice,
                    $"{string.Format(Resource.ActuatorModuleNameFormat, moduleNumber)}",
                    moduleAddress);

                // Modules start disabled.
                module.Disabled = true;

                // Remove Halt on Limit Switch Timeout until Boom E-Stop Codes are updated
                module.UnregisterSetting(module.SystemSettings.HaltOnLimitSwitchTimeout);
                createModules.Add(module);

                moduleAddress++;
                moduleNumber++;
            }
            // The modules are created in ascending address order, so sorting leaves the order as
            // it is.
            createModules = createModules.ToSortedList((moduleA, moduleB) => moduleA.Address.CompareTo(moduleB.Address));
                
            return (IReadOnlyList<ISprayerActuatorModule>) createModules;
        }
    }
}
