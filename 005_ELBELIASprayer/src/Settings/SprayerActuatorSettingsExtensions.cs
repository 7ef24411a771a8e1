/*
 * Converts a sprayer actuator's live properties to a SprayerActuatorSettings record and back.
 * GetAllSettings stores null in place of a default name or of an empty or default open or close
 * verb. LoadAllSettings puts those same defaults back when it finds null or empty values, so a
 * save and load keeps the actuator's labels. A null settings object on load falls back to
 * SprayerActuatorSettings.Defaults.
 */
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.Properties;
using ELBELIA.Sprayer.Device.Actuators;
using System;

namespace ELBELIA.Sprayer.Settings;

public static class SprayerActuatorSettingsExtensions
{
    public static SprayerActuatorSettings GetAllSettings(this ISprayerActuator actuator)
    {
        var actuatorName = actuator.DisplayName;
        // A default name is stored as null, so LoadAllSettings later leaves CustomNameProperty
        // untouched for it.
        if (SprayerActuator.IsDefaultName(actuatorName))
        {
            actuatorName = null;
        }

        return new SprayerActuatorSettings
        {
            ActuatorName = actuatorName,
            ActuatorFunction = actuator.ActuatorFunction,
            CloseTransitionTime = actuator.CloseTransitionTime,
            CloseVerb = NullOrDefault(actuator.CloseVerb, Resources.On),
            OpenStateTime = actuator.OpenStateTime,
            OpenTransitionTime = actuator.OpenTransitionTime,
            OpenVerb = NullOrDefault(actuator.OpenVerb, Resources.Off),
            BoomSpacing = actuator.BoomSpacing,
            // Saved with its spacing, so the stored settings can give a boom's spacing by its number.
            BoomNumber = actuator.BoomNumber
        };
    }

    public static void LoadAllSettings(this ISprayerActuator actuator, SprayerActuatorSettings settings)
    {
        settings ??= SprayerActuatorSettings.Defaults;
        actuator.OpenStateTimeProperty.SetValue(settings.OpenStateTime);
        actuator.OpenTransitionTimeProperty.SetValue(settings.OpenTransitionTime);
        actuator.CloseTransitionTimeProperty.SetValue(settings.CloseTransitionTime);
        actuator.ActuatorFunctionProperty.SetValue(settings.ActuatorFunction ?? SprayerActuatorFunction.Boom);
        // BoomSpacingProperty can be null, and then the stored spacing is not applied.
        actuator.BoomSpacingProperty?.SetValue(settings.BoomSpacing);
        // A null or empty verb falls back to the same resource that GetAllSettings treats as the
        // default, and the label is trimmed before it is set.
        var openLabel = string.IsNullOrEmpty(settings.OpenVerb) ? Resources.Off : settings.OpenVerb;
        actuator.CustomOpenNameProperty.SetValue(openLabel.Trim());
        var closeLabel = string.IsNullOrEmpty(settings.CloseVerb) ? Resources.On : settings.CloseVerb;
        actuator.CustomCloseNameProperty.SetValue(closeLabel.Trim());
        if (!string.IsNullOrEmpty(settings.ActuatorName) && !SprayerActuator.IsDefaultName(settings.ActuatorName))
        {
            actuator.CustomNameProperty.SetValue(settings.ActuatorName.Trim());
        }
    }

    /// <summary>
    /// Returns null for null, empty, or an exact case-sensitive match with defaultValue; for
    /// example, an open verb equal to Resources.Off is saved as null.
    /// </summary>
    private static string NullOrDefault(string value, string defaultValue)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        if (value == defaultValue)
        {
            return null;
        }

        return value;
    }
}
