/*
 * Builds the fixed set of sprayer actuator modules for the firmware device, one for each hardware
 * address from 64 through 66. Modules are numbered from 1 for their display names. Each one has
 * its halt-on-limit-switch timeout setting unregistered before it is returned, and the list comes
 * back sorted by address. The provider is registered as a singleton.
 */
using ELBELIA.Devices.VCG;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Scripting.Utils;

namespace ELBELIA.Sprayer.Device.Actuators;

[Injectable<ISprayerActuatorModuleProvider>(InjectAs.Singleton)]
#pragma warning disable S110 // Class has too many ancestors
public class SprayerActuatorModuleProvider(
    IVCGFirmwareDevice firmwareDevice,
    ILoggerFactory loggerFactory) : ISprayerActuatorModuleProvider
#pragma warning restore S110 // Class has too many ancestors
{
    private readonly IVCGFirmwareDevice _firmwareDevice = firmwareDevice;

    private readonly ILoggerFactory _loggerFactory = loggerFactory;

    public IReadOnlyList<ISprayerActuatorModule> CreateActuatorModules()
    {
        IList<ISprayerActuatorModule> modules = [];

        // hardware modules start at address 64 and go upward
        byte address = 64;
        byte moduleNumber = 1;
        // The bound is inclusive, so the loop yields three modules: addresses 64, 65 and 66, named
        // with numbers 1, 2 and 3.
        while (address <= 66)
        {
            // The name fills the resource format string with the 1-based module number, not with
            // the address.
            var module = new SprayerActuatorModule(_firmwareDevice, string.Format(ELBELIA.Devices.Properties.Resource.ActuatorModuleNameFormat, moduleNumber), address, _loggerFactory);

            // The setting is removed before the module is added, so no returned module carries it.
            module.UnregisterSetting(module.SystemSettings.HaltOnLimitSwitchTimeout);

            modules.Add(module);
            address++;
            moduleNumber++;
        }

        // Sort regardless of previous implementation which ensured that they would be sorted
        modules = modules.ToSortedList((moduleA, moduleB) => moduleA.Address.CompareTo(moduleB.Address));

        // ToList builds a new list from the sorted one.
        return modules.ToList();
    }
}
