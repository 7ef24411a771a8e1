using AsyncAwaitBestPractices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Device.Actuators;
using ELBELIA.Sprayer.Properties;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ELBELIA.Sprayer.Settings;

/// <summary>
/// Reads settings from and writes settings to a live sprayer device, reconciling differences in
/// module and actuator counts.
/// </summary>
public static class SprayerDeviceSettingsExtensions
{
    /// <summary>
    /// System pressure values are read from module 0 only, so the device must have at least one
    /// actuator module. StoredSettings must be non-null.
    /// </summary>
    public static SprayerDeviceSettings GetAllSettings(this ISprayerDevice sprayerDevice, ILogger<SprayerDevice> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        var settings =
            new SprayerDeviceSettings
            {
                Modules = new List<SprayModuleSettings>(),
                StartLeadTime = sprayerDevice.StartLeadTime,
                StopLeadTime = sprayerDevice.StopLeadTime,
                StopOnTime = sprayerDevice.StopOnTime,
                ConnectedModules = sprayerDevice.ConnectedModules,
                FlushDuration = sprayerDevice.FlushDuration,
                PrimeDuration = sprayerDevice.PrimeDuration,
                ShowSpotSprayButton = sprayerDevice.ShowSpotSprayButton,
                SettingsVersion = SprayerDeviceSettings.Defaults.SettingsVersion,
                SystemPressureCoefficient = sprayerDevice.ActuatorModules[0].PressureCoefficientProperty.Value,
                SystemPressureOffset = sprayerDevice.ActuatorModules[0].PressureOffsetProperty.Value,
                SystemPressureMinimumThreshold = sprayerDevice.ActuatorModules[0].PressureMinimumThresholdProperty.Value,
                SystemPressureMaximumThreshold = sprayerDevice.ActuatorModules[0].PressureMaximumThresholdProperty.Value,
                FlowRateCoefficients = new List<double>(),
                ApplicationRateMinimumThresholds = new List<double>(),
                ApplicationRateMaximumThresholds = new List<double>()
            };

        // Per-actuator values are appended module by module, which gives the flat-list order that
        // LoadAllSettings consumes.
        foreach (var module in sprayerDevice.ActuatorModules)
        {
            var actuatorModuleSettings = module.GetAllSettings(sprayerDevice.Actuators);
            settings.Modules.Add(actuatorModuleSettings);
            foreach (var coefficientProperty in module.FlowRateCoefficientProperties)
            {
                settings.FlowRateCoefficients.Add(coefficientProperty.Value);
            }

            foreach (var minThresholdProperty in module.ApplicationRateMinimumThresholdProperties)
            {
                settings.ApplicationRateMinimumThresholds.Add(minThresholdProperty.Value);
            }

            foreach (var maxThresholdProperty in module.ApplicationRateMaximumThresholdProperties)
            {
                settings.ApplicationRateMaximumThresholds.Add(maxThresholdProperty.Value);
            }
        }

        // Handle situation where the stored settings have more modules than the current settings
        // This can occur if the user changes the number of modules in the device settings
        // after the settings have been saved.
        if (sprayerDevice.StoredSettings.Modules?.Count > settings.Modules.Count)
        {
            // Stored modules beyond the device's current count are carried over, so saving with
            // fewer modules does not lose their settings.
            for (var i = settings.Modules.Count; i < sprayerDevice.StoredSettings.Modules.Count; i++)
            {
                logger.LogInformation("Found stored module settings for module number {0} which is not currently in use", i + 1);
                settings.Modules.Add(sprayerDevice.StoredSettings.Modules[i]);
            }
        }

        // Handle situation where the flow rate coefficients have more settings than the current device
        // This can occur if the user changes the number of modules in the device settings
        // after the settings have been saved.
        var storedCoeffCount = sprayerDevice.StoredSettings.FlowRateCoefficients?.Count;
        var currentCoeffCount = settings.FlowRateCoefficients.Count;
        if (storedCoeffCount > currentCoeffCount)
        {
            // The logged upper bound is storedCoeffCount + 1. For example, 4 current and 6 stored
            // logs "5 - 7", while the entries copied are 5 and 6.
            logger.LogInformation($"Found stored flow rate coefficient settings for coefficients {currentCoeffCount + 1} - {storedCoeffCount + 1}, which are not currently in use.");
            for (var i = currentCoeffCount; i < storedCoeffCount; i++)
            {
                // Assumes the stored threshold lists are at least as long as the stored
                // coefficient list; a shorter one throws here.
                settings.FlowRateCoefficients.Add(sprayerDevice.StoredSettings.FlowRateCoefficients[i]);
                settings.ApplicationRateMinimumThresholds.Add(sprayerDevice.StoredSettings.ApplicationRateMinimumThresholds[i]);
                settings.ApplicationRateMaximumThresholds.Add(sprayerDevice.StoredSettings.ApplicationRateMaximumThresholds[i]);
            }
        }

        // Hidden spot-spray actuators are not read from the device; the stored list is passed
        // through as the same list instance.
        settings.SpotSprayHiddenActuators = sprayerDevice.StoredSettings.SpotSprayHiddenActuators;
        return settings;
    }

    /// <summary>
    /// Device-level values are applied first, then each module. Pressure settings go to module 0
    /// only, so ActuatorModules must not be empty.
    /// </summary>
    public static void LoadAllSettings(this ISprayerDevice sprayerDevice, SprayerDeviceSettings settings, ILogger<SprayerDevice> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        var actuatorModules = sprayerDevice.ActuatorModules;
        var actuators = sprayerDevice.Actuators;
        sprayerDevice.StartLeadTimeProperty.SetValue(settings.StartLeadTime);
        sprayerDevice.StopLeadTimeProperty.SetValue(settings.StopLeadTime);
        sprayerDevice.ConnectedModulesProperty.SetValue(settings.ConnectedModules);
        sprayerDevice.StopOnTimeProperty.SetValue(settings.StopOnTime);
        sprayerDevice.FlushDurationProperty.SetValue(settings.FlushDuration);
        sprayerDevice.PrimeDurationProperty.SetValue(settings.PrimeDuration);
        sprayerDevice.ShowSpotSprayButtonProperty.SetValue(settings.ShowSpotSprayButton);
        sprayerDevice.ActuatorModules[0].PressureCoefficientProperty.SetValue(settings.SystemPressureCoefficient);
        sprayerDevice.ActuatorModules[0].PressureOffsetProperty.SetValue(settings.SystemPressureOffset);
        sprayerDevice.ActuatorModules[0].PressureMinimumThresholdProperty.SetValue(settings.SystemPressureMinimumThreshold);
        sprayerDevice.ActuatorModules[0].PressureMaximumThresholdProperty.SetValue(settings.SystemPressureMaximumThreshold);

        // Running position in the flat per-actuator lists across all modules; when the loop ends
        // it holds the total actuator count used in the mismatch checks.
        var actuatorIndex = 0;
        for (var i = 0; i < actuatorModules.Count; i++)
        {
            // Handle situation where the device has more actuator modules than the settings
            // This can occur if the user changes the number of modules in the device settings
            // after the settings have been saved.
            if (settings.Modules is null ||
                i >= settings.Modules.Count ||
                actuatorModules[i] is null)
            {
                logger.LogWarning("Failed to find module settings for actuator module {0}", i + 1);
                // A module with no stored settings gets its numbered defaults. Its flow and
                // threshold properties are left unchanged and do not advance actuatorIndex.
                if (actuatorModules[i] is not null)
                {
                    actuatorModules[i]
                        .LoadAllSettings(actuators, SprayModuleSettings.GetDefault(i + 1), logger);
                }

                continue;
            }

            var moduleSettings = settings.Modules[i];
            actuatorModules[i].LoadAllSettings(actuators, moduleSettings, logger);
            // Zip stops at the shortest of the three property lists, so properties past the
            // shortest are neither set nor counted.
            var boomPropertySets = actuatorModules[i].FlowRateCoefficientProperties.Zip(actuatorModules[i].ApplicationRateMinimumThresholdProperties, (coeff, min) => (coeff, min))
                .Zip(actuatorModules[i].ApplicationRateMaximumThresholdProperties, (p, max) => (p.coeff, p.min, max));
            foreach (var (coeff, min, max) in boomPropertySets)
            {
                // Each value is applied only if the stored list is long enough, so short or null
                // lists leave the device's current values in place.
                if (settings.FlowRateCoefficients?.Count > actuatorIndex)
                {
                    coeff.SetValue(settings.FlowRateCoefficients[actuatorIndex]);
                }

                if (settings.ApplicationRateMinimumThresholds?.Count > actuatorIndex)
                {
                    min.SetValue(settings.ApplicationRateMinimumThresholds[actuatorIndex]);
                }

                if (settings.ApplicationRateMaximumThresholds?.Count > actuatorIndex)
                {
                    max.SetValue(settings.ApplicationRateMaximumThresholds[actuatorIndex]);
                }

                actuatorIndex++;
            }
        }

        // Count mismatches are only logged; whatever matched has already been applied.
        var hasLoadError = false;
        // Handle situation where the module count in settings does not match the actuator modules on the device.
        // This can occur if the user changes the number of modules in the device settings
        // after the settings have been saved.
        if (settings.Modules != null && settings.Modules.Count != actuatorModules.Count)
        {
            logger.LogWarning("There were settings found in stored settings ({0}) that did not match the actuator modules ({1}) on the device", settings.Modules.Count, actuatorModules.Count);
            hasLoadError = true;
        }

        // Handle situation where the flow rate coefficients count in settings was more or less than the parts count on the device.
        // This can occur if the user changes the number of modules in the device settings
        // after the settings have been saved.
        if (settings.FlowRateCoefficients != null &&
            settings.FlowRateCoefficients.Count != actuatorIndex)
        {
            logger.LogWarning(
                $"There were coefficient settings found in stored settings ({settings.FlowRateCoefficients.Count}) that did not match the flow rate coefficients ({actuatorIndex}) on the device.");
            hasLoadError = true;
        }

        // Handle situation where the minimum thresholds count in settings was more or less than the parts count on the device.
        // This can occur if the user changes the number of modules in the device settings
        // after the settings have been saved.
        if (settings.ApplicationRateMinimumThresholds != null &&
            settings.ApplicationRateMinimumThresholds.Count != actuatorIndex)
        {
            logger.LogWarning(
                $"There were minimum threshold settings found in stored settings ({settings.ApplicationRateMinimumThresholds.Count}) that did not match the minimum thresholds ({actuatorIndex}) on the device.");
            hasLoadError = true;
        }

        // Handle situation where the maximum thresholds count in settings was more or less than the parts count on the device.
        // This can occur if the user changes the number of modules in the device settings
        // after the settings have been saved.
        if (settings.ApplicationRateMaximumThresholds != null &&
            settings.ApplicationRateMaximumThresholds.Count != actuatorIndex)
        {
            logger.LogWarning(
                $"There were maximum threshold settings found in stored settings ({settings.ApplicationRateMaximumThresholds.Count}) that did not match the maximum thresholds ({actuatorIndex}) on the device.");
            hasLoadError = true;
        }

        if (hasLoadError)
        {
            // The full settings are logged as JSON only when a count mismatch was found.
            logger.LogWarning(JsonConvert.SerializeObject(settings, Formatting.Indented));
        }

        // Boom 1 normally has zero spacing, so a positive value raises a warning toast. The toast
        // is started without awaiting, so loading does not wait on it.
        if (sprayerDevice.GetBoomSpacing(1) > 0)
        {
            ToastNotification.ShowWarning(Resources.Boom_1_spacing_is_greater_than_0_Typically_Boom_1_spacing_should_be_0_Go_to_Setup_Applicator_Offsets_to_update_if_neccessary, Resources.Unexpected_Boom_Spacing)
                .SafeFireAndForget();
        }
    }
}
