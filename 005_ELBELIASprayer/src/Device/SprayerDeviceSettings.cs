/*
 * Keeps the sprayer configuration as a JSON-serializable tree. At the top are device-level delays
 * and flags, below them a list of modules, and in each module a list of per-gate-actuator
 * settings. Save and Deserialize write this tree to a file and read it back. LoadToDevice pushes
 * the device-level values into device properties, then pairs each actuator module on the device by
 * index with the device's StoredSettings modules. GetSettingsFromDevice goes the other way: it
 * rebuilds a settings tree from the live actuators, keeps stored entries for modules that are
 * absent and fills in boom spacing. Actuators are numbered by a running 1-based count across
 * modules, so module order decides each boom's number.
 */
using System.Collections.Generic;
using System.Linq;
using ELBELIA.Devices;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.HM800;
using ELBELIA.Devices.HM800.Modules;
using ELBELIA.Devices.HM800.Modules.Actuators;
using JS.Common;
using JS.Common.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ELBELIA.Sprayer.Device
{
  public class SprayerDeviceSettings
  {
    public int SprayStartDelay { get; set; }
    public int SprayStopDelay { get; set; }
    public bool FlushEnabled { get; set; }
    public List<SprayModuleSettings> Modules { get; set; }
    public int ConnectedModules { get; set; }
    public bool StopOnTime { get; set; }


    /// <summary>
    /// Two default modules of eight actuators each, with delays of 150 and 400. FlushEnabled and
    /// StopOnTime keep their default value of false.
    /// </summary>
    public static SprayerDeviceSettings Defaults
    {
      get
      {
        return new SprayerDeviceSettings
        {
          Modules = SprayModuleSettings.Defaults,
          SprayStartDelay = 150,
          SprayStopDelay = 400,
          ConnectedModules = 2
        };
      }
    }

    /// <summary>
    /// Writes indented JSON with null properties left out and replaces any existing file. It goes
    /// straight through System.IO.File, while Deserialize reads through the FileSystem abstraction.
    /// </summary>
    public void Save(string filepath)
    {
      var text = JsonConvert.SerializeObject(this,
        Formatting.Indented,
        new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore});
      System.IO.File.WriteAllText(filepath, text);
    }

    /// <summary>
    /// Returns null when the file does not exist, so callers must handle a missing settings file
    /// themselves.
    /// </summary>
    public static SprayerDeviceSettings Deserialize(string settingsPath, FileSystem fileSystem)
    {
      if (fileSystem.File.Exists(settingsPath))
      {
        SprayerDeviceSettings settings = JsonConvert.DeserializeObject<SprayerDeviceSettings>(
          fileSystem.File.ReadAllText(settingsPath));
        return settings;
      }
      return null;
    }

    /// <summary>
    /// Passes this instance both as the receiver and as the settings argument.
    /// </summary>
    public void LoadToDevice(ISprayerDevice sprayerDevice)
    {
      LoadSettingsToModules(sprayerDevice, this);
    }

    /// <summary>
    /// Only the five device-level values come from this instance. Per-module and per-actuator
    /// values are read from controller.StoredSettings instead. A delay of zero is first replaced
    /// with a transition time from the first stored actuator; for example, a SprayStopDelay of 0
    /// with a CloseTransitionTime of 200 becomes 200. This changes this instance's own property.
    /// </summary>
    protected internal void LoadSettingsToModules(ISprayerDevice controller, SprayerDeviceSettings settings)
    {
      // Passed by ref so numbering continues across modules. With two modules of eight gates, the
      // first module gets 1 to 8 and the second gets 9 to 16.
      int actuatorNumber = 1;
      IDeviceLogger logger = ((IDevice)controller).Logger;
      SprayerDeviceSettings settings1 = controller.StoredSettings;
      IList<IActuatorModule> actuatorModules = controller.ActuatorModules;
      if (SprayStopDelay == 0 || SprayStartDelay == 0)
      {
        SprayModuleSettings moduleSettings = settings.Modules.FirstOrDefault();
        if (moduleSettings != null)
        {
          SprayActuatorSettings act = moduleSettings.Actuators.FirstOrDefault();
          if (act != null)
          {
            if (SprayStopDelay == 0)
              SprayStopDelay = act.CloseTransitionTime;
            if (SprayStartDelay == 0)
              SprayStartDelay = act.OpenTransitionTime;
          }
        }
      }
      controller.TrySetPropertyValue(SprayerDevice.SprayStartDelayPropertyName, SprayStartDelay);
      controller.TrySetPropertyValue(SprayerDevice.SprayStopDelayPropertyName, SprayStopDelay);
      controller.TrySetPropertyValue(SprayerDevice.HasFlushActuatorPropertyName, FlushEnabled);
      controller.TrySetPropertyValue(SprayerDevice.ConnectedModulesPropertyName, ConnectedModules);
      controller.TrySetPropertyValue("StopOnTime", StopOnTime);
      for (int x = 0; x < actuatorModules.Count; x++)
      {
        var module = actuatorModules[x] as IActuatorProvider;
        // A module gets defaults for its 1-based number when no stored entry exists at its index.
        // A module that is not an IActuatorProvider is only warned about, and it does not advance
        // actuatorNumber.
        if (settings1.Modules == null || x >= settings1.Modules.Count || module == null)
        {
          logger.WarnFormatted("Failed to find module settings for actuator module {0}", new object[]
          {
            x + 1
          });
          if (module != null)
            LoadSettingsToActuators(module, SprayModuleSettings.GetDefaults(x + 1), ref actuatorNumber, logger, x + 1);
        }
        else
        {
          SprayModuleSettings moduleSettings = settings1.Modules[x];
          LoadSettingsToActuators(module, moduleSettings, ref actuatorNumber, logger, x + 1);
        }
      }
      // Fires when the stored count is larger or smaller than the device's count. It logs the
      // whole stored settings tree as JSON.
      if (settings1.Modules != null && actuatorModules.Count != settings1.Modules.Count)
      {
        logger.WarnFormatted("There were settings found in stored settings ({0}) that did not match the actuator modules ({1}) on the device", new object[]
        {
          settings1.Modules.Count,
          actuatorModules.Count
        });
        var warning = JsonConvert.SerializeObject(settings1, Formatting.Indented);
        logger.Warn(warning);
      }
    }

    /// <summary>
    /// Only GateActuator instances receive settings. x is the index among the module's gates and
    /// selects moduleSettings.Actuators[x]. actuatorNumber is the number across all modules.
    /// </summary>
    protected internal static void LoadSettingsToActuators(IActuatorProvider actuatorModule,
      SprayModuleSettings moduleSettings, ref int actuatorNumber, IDeviceLogger logger, int moduleNumber)
    {
      int x = 0;
      foreach (GateActuator actuator in actuatorModule.Actuators.OfType<GateActuator>())
      {
        SprayActuatorSettings.LoadSettingsToActuator(moduleSettings, actuatorNumber, logger, moduleNumber, actuator, x);
        actuatorNumber = actuatorNumber + 1;
        x++;
      }

      try
      {
        // Modules with more than four actuators get their polarity adjusted. An ActuatorModule
        // goes through InvalidateActuatorPolarity; any other provider has each of its gates set to
        // unipolar. A MissingMethodException thrown here is ignored, so loading still reaches the
        // count check.
        if (actuatorModule.Actuators.Count > 4)
        {
          if (actuatorModule is ActuatorModule)
          {
            ActuatorSettings.InvalidateActuatorPolarity((ActuatorModule)actuatorModule);
          }
          else
          {
            foreach (GateActuator actuator in actuatorModule.Actuators.OfType<GateActuator>())
            {
              actuator.IsUnipolar = true;
            }
          }
        }
      }
      catch (System.MissingMethodException)
      {
      }

      // Compares against every actuator on the module, not just the gates that received settings.
      if (moduleSettings.Actuators.Count != actuatorModule.Actuators.Count)
      {
        logger.WarnFormatted(
          "There were settings found in stored settings ({0}) that did not match the actuator count ({1}) on the module",
          moduleSettings.Actuators.Count, actuatorModule.Actuators.Count);
        var warning = JsonConvert.SerializeObject(moduleSettings, Formatting.Indented);
        logger.Warn(warning);
      }
    }

    /// <summary>
    /// Builds one module entry for each IActuatorProvider on the device. BoomSpacing is not copied
    /// per actuator by GetSettingsFromActuator, so it is filled in by the loop further down.
    /// </summary>
    public static SprayerDeviceSettings GetSettingsFromDevice(
      ISprayerDevice sprayerDevice)
    {
      SprayerDeviceSettings settings = new SprayerDeviceSettings
      {
        Modules = new List<SprayModuleSettings>(),
        SprayStartDelay = sprayerDevice.SprayStartDelay,
        SprayStopDelay = sprayerDevice.SprayStopDelay,
        StopOnTime = sprayerDevice.StopOnTime,
        FlushEnabled = sprayerDevice.HasFlushActuator,
        ConnectedModules = sprayerDevice.ConnectedModules
      };
      foreach (IActuatorProvider module in sprayerDevice.ActuatorModules.OfType<IActuatorProvider>())
      {
        SprayModuleSettings moduleSettings = SprayModuleSettings.GetSettingsFromModule(module);
        settings.Modules.Add(moduleSettings);
      }
      // The number of live modules found on the device, not the ConnectedModules property.
      int connectedModules = settings.Modules.Count;
      // Stored modules beyond the live ones are appended unchanged, so saving the result keeps
      // their settings. For example, with one live module and two stored, the second stored entry
      // is added with an info log.
      if (sprayerDevice.StoredSettings != null && sprayerDevice.StoredSettings.Modules != null && sprayerDevice.StoredSettings.Modules.Count > settings.Modules.Count)
      {
        for (int x = connectedModules; x < sprayerDevice.StoredSettings.Modules.Count; x++)
        {
          ((IDevice)sprayerDevice).Logger.InfoFormatted(
            "Found stored module settings for module number {0} which is not currently in use", new object[]
            {
              x + 1
            });
          settings.Modules.Add(sprayerDevice.StoredSettings.Modules[x]);
        }
      }
      int boomNumber = 1;
      int moduleNumber = 1;
      // Only the first connectedModules entries get spacing from the device, numbered by a running
      // boom count. The appended stored entries keep their stored BoomSpacing.
      foreach (SprayModuleSettings settingsModule in settings.Modules)
      {
        if (moduleNumber > connectedModules)
          break;
        foreach (SprayActuatorSettings actSettings in settingsModule.Actuators)
        {
          actSettings.BoomSpacing = sprayerDevice.GetBoomSpacing(boomNumber);
          boomNumber++;
        }
        moduleNumber++;
      }
      return settings;
    }

    /// <summary>
    /// Find the boom spacing for a give actuator/boom number.
    /// </summary>
    /// <param name="boomNumber">The actuator/boom number to find spacing for (1 based index)</param>
    public double? FindBoomSpacing(int boomNumber)
    {
      // Counts actuators across modules in order. With eight per module, boomNumber 10 is the
      // second actuator of module 2. A number below 1 or past the total returns null.
      int x = 1;
      foreach (SprayModuleSettings module in Modules)
      {
        foreach (SprayActuatorSettings actuatorSetting in module.Actuators)
        {
          if (boomNumber == x)
            return actuatorSetting.BoomSpacing;
          x++;
        }
      }
      return null;
    }
  }




  /// <summary>
  /// Settings for one actuator module, as an ordered list of actuator settings.
  /// </summary>
  public class SprayModuleSettings
  {
    public List<SprayActuatorSettings> Actuators { get; set; }

    /// <summary>
    /// Builds new instances on every access, so callers may change the result.
    /// </summary>
    public static List<SprayModuleSettings> Defaults
    {
      get
      {
        var defaults = new List<SprayModuleSettings>();
        defaults.Add(GetDefaults(1));
        defaults.Add(GetDefaults(2));
        return defaults;
      }
    }

    /// <summary>
    /// The number only matters for module 1, whose first boom gets a spacing of 0.
    /// </summary>
    internal protected static SprayModuleSettings GetDefaults(int number)
    {
      return new SprayModuleSettings
      {
        Actuators = SprayActuatorSettings.GetDefaults(number)
      };
    }

    /// <summary>
    /// Non-gate actuators are skipped, so the list can be shorter than module.Actuators.
    /// </summary>
    public static SprayModuleSettings GetSettingsFromModule(
      IActuatorProvider module)
    {
      SprayModuleSettings settings = new SprayModuleSettings
      {
        Actuators = new List<SprayActuatorSettings>()
      };
      foreach (GateActuator actuator in module.Actuators.OfType<GateActuator>())
      {
        var gateAct = SprayActuatorSettings.GetSettingsFromActuator(actuator);
        settings.Actuators.Add(gateAct);
      }
      return settings;
    }
  }

  public class SprayActuatorSettings
  {
    public string ActuatorName { get; set; }

    public int OpenTransitionTime { get; set; }
    public int OpenStateTime { get; set; }
    public int CloseTransitionTime { get; set; }
    /// <summary>
    /// Stored in JSON as the enum name, not its number.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public ActuatorType ActuatorType { get; set; }
    public double BoomSpacing { get; set; }

    /// <summary>
    /// Returns a new object on every access, so changes to one default never affect another.
    /// </summary>
    protected static SprayActuatorSettings Defaults
    {
      get
      {
        return new SprayActuatorSettings
        {
          ActuatorName = null,
          ActuatorType = ActuatorType.GateSolenoid,
          CloseTransitionTime = 200,
          OpenStateTime = 1000,
          OpenTransitionTime = 200,
          BoomSpacing = 10.16 // 4 inches
        };
      }
    }

    /// <summary>
    /// Eight entries, each a separate instance. Only the first entry of module 1 gets a spacing of
    /// 0.0; every other entry keeps 10.16.
    /// </summary>
    public static List<SprayActuatorSettings> GetDefaults(int moduleNumber)
    {
      var leftMostDefaults = Defaults;
      if (moduleNumber == 1)
        leftMostDefaults.BoomSpacing = 0.0;
      return new List<SprayActuatorSettings>
      {
        leftMostDefaults,
        Defaults,
        Defaults,
        Defaults,
        Defaults,
        Defaults,
        Defaults,
        Defaults
      };
    }

    /// <summary>
    /// BoomSpacing stays 0 here.
    /// </summary>
    public static SprayActuatorSettings GetSettingsFromActuator(GateActuator actuator)
    {
      return new SprayActuatorSettings
      {
        ActuatorName = actuator.Name,
        ActuatorType = actuator.ActuatorType,
        CloseTransitionTime = actuator.CloseTransitionTime,
        OpenStateTime = actuator.OpenStateTime,
        OpenTransitionTime = actuator.OpenTransitionTime
      };
    }
    /// <summary>
    /// Picks the entry at the gate's index within its module. When the entry is missing, it warns
    /// using the running number and passes null on, which the overload below replaces with
    /// Defaults.
    /// </summary>
    internal protected static void LoadSettingsToActuator(SprayModuleSettings moduleSettings, int actuatorNumber, IDeviceLogger logger,
      int moduleNumber, GateActuator actuator, int actuatorIndex)
    {
      SprayActuatorSettings actSettings = null;
      if (moduleSettings != null && moduleSettings.Actuators != null && moduleSettings.Actuators.Count > actuatorIndex)
      {
        actSettings = moduleSettings.Actuators[actuatorIndex];
      }
      else
      {
        logger.WarnFormatted("No settings stored for actuator {0}. Using defaults", new object[]
        {
          actuatorNumber
        });
      }
      LoadSettingsToActuator(actuatorNumber, logger, moduleNumber, actuator, actSettings);
    }

    internal protected static void LoadSettingsToActuator(int actuatorNumber, IDeviceLogger logger, int moduleNumber, GateActuator actuator, SprayActuatorSettings actuatorSettings)
    {
      if (actuatorSettings == null)
        actuatorSettings = Defaults;
      // The name is built from the running number, so boom names are unique across modules.
      actuator.SetActuatorName(string.Format(Properties.Resources.Boom__0_, (object)actuatorNumber));
      if (actuatorSettings != null)
      {
        actuator.TrySetPropertyValue(Actuator.OpenStateTimePropertyName, actuatorSettings.OpenStateTime);
        actuator.TrySetPropertyValue(GateActuator.OpenTransitionTimePropertyName, actuatorSettings.OpenTransitionTime);
        actuator.TrySetPropertyValue(GateActuator.CloseTransitionTimePropertyName, actuatorSettings.CloseTransitionTime);
        actuator.TrySetPropertyValue(GateActuator.ActuatorTypePropertyName, actuatorSettings.ActuatorType);
        // The property name for boom spacing depends on the actuator number.
        actuator.TrySetPropertyValue(SprayerDevice.GetBoomSpacingPropertyName(actuatorNumber), actuatorSettings.BoomSpacing);
        // Limit switches are always turned off, whatever the settings hold.
        actuator.LimitSwitchOnClose = false;
        actuator.LimitSwitchOnOpen = false;
      }
      // The On and Off texts are padded with five spaces on each side.
      actuator.OpenVerb = string.Format("     {0}     ", (object)ELBELIA.Devices.HM800.Properties.Resources.On);
      actuator.CloseVerb = string.Format("     {0}     ", ELBELIA.Devices.HM800.Properties.Resources.Off);
      ReRegisterSettings(actuatorNumber, actuator);
      logger.DebugFormatted("Loaded settings for actuator {0} on module {1}", new object[]
      {
        actuatorNumber, moduleNumber
      });
    }
    
    /// <summary>
    /// Collects the settings in groups whose name matches the actuator's grouping and whose
    /// SortOrder already equals actuatorNumber. It unregisters them and replaces PropertyGrouping
    /// with a copy whose sort order is actuatorNumber. It then registers the collected settings
    /// into that new group.
    /// </summary>
    private static void ReRegisterSettings(int actuatorNumber, GateActuator actuator)
    {
      var settings = actuator.Settings;
      var propsToReRegister = new List<IDeviceSetting>();
      foreach (var container in settings)
      {
        foreach (var grouping in container.PropertyGroups)
        {
          if (grouping.GroupName == actuator.PropertyGrouping.GroupName && grouping.SortOrder == actuatorNumber)
          {
            foreach (var s in grouping.Properties)
            {
              propsToReRegister.Add(s);
            }
          }
        }
      }

      foreach (var setting in propsToReRegister)
      {
        actuator.UnregisterSetting(setting, actuator.PropertyGrouping);
      }

      var newGroup = new DevicePropertyGrouping(actuator.PropertyGrouping.CategoryName, actuator.PropertyGrouping.GroupName,
        actuator.PropertyGrouping.CategorySortOrder, actuatorNumber);

      // This is what actually changes the group sort order in the settings pages
      actuator.PropertyGrouping = newGroup;

      foreach (var setting in propsToReRegister)
      {
        actuator.RegisterSetting(setting, newGroup);
      }
      // Removes the two limit-switch settings from the new grouping, after their values were
      // forced off when the settings were loaded.
      actuator.UnregisterSetting((IDeviceSetting)actuator.GetProperty(GateActuator.LimitSwitchOnOpenPropertyName), actuator.PropertyGrouping);
      actuator.UnregisterSetting((IDeviceSetting)actuator.GetProperty(GateActuator.LimitSwitchOnClosePropertyName), actuator.PropertyGrouping);

    }
  }
}
