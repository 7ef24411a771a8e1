/*
 * Holds one planter actuator's type and timing settings, serialized with Newtonsoft.Json with the
 * type written as its enum name. GetSettingsFromActuator captures an actuator's current values.
 * LoadSettingsToActuator writes a module's stored entry back to a device actuator. Loading picks
 * the entry by 1-based actuator number and falls back to Defaults when the settings, list or entry
 * is missing. It then sets each property in turn before forcing the actuator to invalidate its
 * settings.
 */
#nullable enable

using ELBELIA.Cone.Device.Actuators;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ELBELIA.Cone.Settings;

public class PlanterActuatorSettings
{
    [JsonConverter(typeof(StringEnumConverter))]
    public ActuatorType ActuatorType { get; set; }
    public int CloseTransitionTime { get; set; }

    /// <summary>
    /// An expression-bodied property, so each access builds a new object, and callers can change
    /// the result without touching other defaults.
    /// </summary>
    public static PlanterActuatorSettings Defaults => new PlanterActuatorSettings()
    {
        ActuatorType = ActuatorType.Relay,
        CloseTransitionTime = 1,
        OpenStateTime = 1000,
        OpenTransitionTime = 1,
    };

    public int OpenStateTime { get; set; }
    public int OpenTransitionTime { get; set; }

    /// <summary>
    /// Eight separate default objects, read by LoadSettingsToActuator as indexes 0 to 7 for
    /// actuator numbers 1 to 8.
    /// </summary>
    public static List<PlanterActuatorSettings> GetDefaults()
    {
        return new List<PlanterActuatorSettings>
        {
            Defaults,
            Defaults,
            Defaults,
            Defaults,
            Defaults,
            Defaults,
            Defaults,
            Defaults
        };
    }

    public static PlanterActuatorSettings GetSettingsFromActuator(IPlanterActuator actuator)
    {
        return new PlanterActuatorSettings()
        {
            ActuatorType = actuator.ActuatorType,
            CloseTransitionTime = actuator.CloseTransitionTime,
            OpenStateTime = actuator.OpenStateTime,
            OpenTransitionTime = actuator.OpenTransitionTime
        };
    }

    public static async Task LoadSettingsToActuator(ConeModuleSettings moduleSettings,
        int actuatorNumber,
        int moduleNumber,
        IPlanterActuator actuator,
        ILogger<PlanterActuatorSettings> logger)
    {
        PlanterActuatorSettings? actuatorSettings = null;

        // Actuator numbers are 1-based. For example, actuator 3 needs at least three stored
        // entries (Count > 2) and reads index 2.
        if (moduleSettings != null &&
            moduleSettings.Actuators != null &&
            moduleSettings.Actuators.Count > actuatorNumber - 1)
        {
            actuatorSettings = moduleSettings.Actuators[actuatorNumber - 1];
        }
        else
        {
            logger.LogWarning("No settings stored for actuator {0}. Using defaults", actuatorNumber);
        }

        // Also covers a stored list entry that is itself null, which logs no warning.
        if (actuatorSettings == null)
        {
            actuatorSettings = PlanterActuatorSettings.Defaults;
        }

        await actuator.OpenStateTimeProperty.SetValueAsync(actuatorSettings.OpenStateTime).ConfigureAwait(false);
        await actuator.OpenTransitionTimeProperty.SetValueAsync(actuatorSettings.OpenTransitionTime).ConfigureAwait(false);
        await actuator.CloseTransitionTimeProperty.SetValueAsync(actuatorSettings.CloseTransitionTime).ConfigureAwait(false);
        await actuator.ActuatorTypeProperty.SetValueAsync(actuatorSettings.ActuatorType).ConfigureAwait(false);
        // Limit switches are always turned off on load, whatever was stored.
        await actuator.LimitSwitchOnCloseProperty.SetValueAsync(false).ConfigureAwait(false);
        await actuator.LimitSwitchOnOpenProperty.SetValueAsync(false).ConfigureAwait(false);

        // The open state is labelled with the Off resource string and the close state with On.
        await actuator.CustomOpenNameProperty.SetValueAsync(ELBELIA.Devices.Properties.Resource.Off).ConfigureAwait(false);
        await actuator.CustomCloseNameProperty.SetValueAsync(ELBELIA.Devices.Properties.Resource.On).ConfigureAwait(false);

        // Called only after every property above has been set.
        await actuator.ForceInvalidateSettings().ConfigureAwait(false);

        logger.LogDebug("Loaded settings for actuator {0} on module {1}", actuatorNumber, moduleNumber);
    }
}
