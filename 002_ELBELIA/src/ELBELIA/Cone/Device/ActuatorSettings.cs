/*
 * Holds one gate actuator's timing and type settings as a JSON-serializable record and moves them
 * between stored module settings and live actuators. GetSettingsFromActuator captures an
 * actuator's current values. LoadSettingsToActuator picks the stored entry at the actuator's index
 * and falls back to defaults when that entry is absent. It writes the values through
 * TrySetPropertyValue, turns off both limit switches, sets padded On/Off verbs, and then regroups
 * the actuator's settings under its actuator number.
 */
using System.Collections.Generic;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.HM800;
using ELBELIA.Devices.HM800.Modules.Actuators;
using ELBELIA.Devices.HM800.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ELBELIA.Cone.Device
{
  public class ActuatorSettings
  {
    public string ActuatorName { get; set; }

    /// <summary>
    /// Serialized as the enum member name rather than its integer value.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public ActuatorType ActuatorType { get; set; }

    public int CloseTransitionTime { get; set; }

    public int OpenStateTime { get; set; }

    public int OpenTransitionTime { get; set; }

    /// <summary>
    /// Builds a new instance on every read, so a caller that changes the returned object does not
    /// alter any other default.
    /// </summary>
    protected static ActuatorSettings Defaults
    {
      get
      {
        return new ActuatorSettings
               {
                 ActuatorName = null,
                 ActuatorType = ActuatorType.BottomHatch,
                 CloseTransitionTime = 200,
                 OpenStateTime = 1000,
                 OpenTransitionTime = 200
               };
      }
    }

    /// <summary>
    /// Returns eight default entries, each a distinct object because every Defaults read constructs
    /// a new one.
    /// </summary>
    public static List<ActuatorSettings> GetDefaults(int moduleNumber)
    {
      return new List<ActuatorSettings>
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

    public static ActuatorSettings GetSettingsFromActuator(GateActuator actuator)
    {
      return new ActuatorSettings
             {
               ActuatorName = actuator.Name,
               ActuatorType = actuator.ActuatorType,
               CloseTransitionTime = actuator.CloseTransitionTime,
               OpenStateTime = actuator.OpenStateTime,
               OpenTransitionTime = actuator.OpenTransitionTime
             };
    }

    protected internal static void LoadSettingsToActuator(PlanterModuleSettings moduleSettings, int actuatorNumber, IDeviceLogger logger, int moduleNumber, GateActuator actuator, int actuatorIndex)
    {
      ActuatorSettings actuatorSettings = null;
      // Uses the stored entry only when the list has an element at actuatorIndex; for example,
      // with three stored entries, index 3 takes the warning path and ends up with defaults.
      if (moduleSettings != null && moduleSettings.Actuators != null && moduleSettings.Actuators.Count > actuatorIndex)
      {
        actuatorSettings = moduleSettings.Actuators[actuatorIndex];
      }
      else
      {
        logger.WarnFormatted("No settings stored for actuator {0}. Using defaults", actuatorNumber);
      }

      LoadSettingsToActuator(actuatorNumber, logger, moduleNumber, actuator, actuatorSettings);
    }

    private static void LoadSettingsToActuator(int actuatorNumber, IDeviceLogger logger, int moduleNumber, GateActuator actuator, ActuatorSettings actuatorSettings)
    {
      // A null entry, whether missing or stored as null in the list, is replaced by defaults; only
      // the missing case logs a warning.
      if (actuatorSettings == null)
      {
        actuatorSettings = Defaults;
      }

      actuator.TrySetPropertyValue(Actuator.OpenStateTimePropertyName, actuatorSettings.OpenStateTime);
      actuator.TrySetPropertyValue(GateActuator.OpenTransitionTimePropertyName, actuatorSettings.OpenTransitionTime);
      actuator.TrySetPropertyValue(GateActuator.CloseTransitionTimePropertyName, actuatorSettings.CloseTransitionTime);
      actuator.TrySetPropertyValue(GateActuator.ActuatorTypePropertyName, actuatorSettings.ActuatorType);
      actuator.LimitSwitchOnClose = false;
      actuator.LimitSwitchOnOpen = false;
      // The localized On and Off texts are padded with five spaces on each side.
      actuator.OpenVerb = "     " + Resources.On + "     ";
      actuator.CloseVerb = "     " + Resources.Off + "     ";
      ReRegisterSettings(actuatorNumber, actuator);
      logger.DebugFormatted("Loaded settings for actuator {0} on module {1}", actuatorNumber, moduleNumber);
    }

    private static void ReRegisterSettings(int actuatorNumber, GateActuator actuator)
    {
      var settings = actuator.Settings;
      var settingsToMove = new List<IDeviceSetting>();
      // Collects every property in groups whose name matches the actuator's current grouping and
      // whose sort order equals actuatorNumber.
      foreach (var categorizedPropertyContainer in settings)
      {
        foreach (var propertyGroup in categorizedPropertyContainer.PropertyGroups)
        {
          if (propertyGroup.GroupName == actuator.PropertyGrouping.GroupName && propertyGroup.SortOrder == actuatorNumber)
          {
            foreach (var property in propertyGroup.Properties)
            {
              settingsToMove.Add(property);
            }
          }
        }
      }

      // These settings are unregistered under the old grouping before it is replaced. They are
      // then registered again under a grouping that keeps the category, group name and category
      // sort order but uses actuatorNumber as its sort order.
      foreach (var setting in settingsToMove)
      {
        actuator.UnregisterSetting(setting, actuator.PropertyGrouping);
      }

      var grouping = new DevicePropertyGrouping(actuator.PropertyGrouping.CategoryName, actuator.PropertyGrouping.GroupName, actuator.PropertyGrouping.CategorySortOrder, actuatorNumber);
      actuator.PropertyGrouping = grouping;
      foreach (var setting in settingsToMove)
      {
        actuator.RegisterSetting(setting, grouping);
      }

      // After re-registration, the two limit-switch properties are unregistered from the new
      // grouping, matching the switches being turned off above.
      actuator.UnregisterSetting((IDeviceSetting)actuator.GetProperty(GateActuator.LimitSwitchOnOpenPropertyName), actuator.PropertyGrouping);
      actuator.UnregisterSetting((IDeviceSetting)actuator.GetProperty(GateActuator.LimitSwitchOnClosePropertyName), actuator.PropertyGrouping);
    }
  }
}
