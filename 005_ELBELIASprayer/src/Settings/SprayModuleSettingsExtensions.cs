/*
 * Moves settings between one module's actuators and a SprayModuleSettings, selecting actuators
 * whose module number matches the module's. Stored entries are matched to actuators by position,
 * in the order the actuator sequence yields them, not by any id.
 */
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Device.Actuators;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Sprayer.Settings;

public static class SprayModuleSettingsExtensions
{
    public static SprayModuleSettings GetAllSettings(this ISprayerActuatorModule actuatorModule, IEnumerable<ISprayerActuator> actuators)
    {
        var sprayModuleSettings = new SprayModuleSettings
        {
            Actuators = []
        };

        // Keeps the input order, the same order LoadAllSettings uses to match stored entries by
        // index.
        var foundActuators = actuators.Where(a => a.ModuleNumber == actuatorModule.ModuleNumber);

        foreach (var actuator in foundActuators)
        {
            var settings = actuator.GetAllSettings();
            sprayModuleSettings.Actuators.Add(settings);
        }

        return sprayModuleSettings;
    }

    public static void LoadAllSettings(this ISprayerActuatorModule actuatorModule, IEnumerable<ISprayerActuator> actuators, SprayModuleSettings moduleSettings, ILogger<SprayerDevice> logger)
    {
        var i = 0;
        var foundActuators = actuators.Where(a => a.ModuleNumber == actuatorModule.ModuleNumber).ToList();

        foreach (var actuator in foundActuators)
        {
            SprayerActuatorSettings actuatorSetting = null;

            // Example: with 3 stored entries and 2 actuators, the first two entries are used; with
            // 1 entry, the second actuator gets null, which is logged as a fall-back to defaults.
            if (moduleSettings != null && moduleSettings.Actuators?.Count > i)
                actuatorSetting = moduleSettings.Actuators[i];
            else
                logger.LogWarning($"No settings stored for actuator {actuator.AbsoluteActuatorNumber}. Using defaults");

            actuator.LoadAllSettings(actuatorSetting);
            logger.LogDebug($"Loaded settings for actuator {actuator.RelativeModuleActuatorNumber} on module {actuator.ModuleNumber}");
            i++;
            // Set on every matched actuator after its settings load, whatever the stored entry
            // held.
            actuator.IsUnipolar = true;
        }

        // Also fires when Actuators is null, because null compared with any count, including 0, is
        // unequal; the whole stored module is then logged as JSON.
        if (moduleSettings != null && moduleSettings.Actuators?.Count != foundActuators.Count)
        {
            logger.LogWarning($"There were settings found in stored settings ({moduleSettings.Actuators?.Count ?? 0}) that did not match the actuator count ({foundActuators.Count}) on the module");
            var moduleJson = Newtonsoft.Json.JsonConvert.SerializeObject(moduleSettings, Newtonsoft.Json.Formatting.Indented);
            logger.LogWarning(moduleJson);
        }
    }
}
