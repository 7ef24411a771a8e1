/*
 * Holds cone device timing offsets, alley marker and plots-per-pass values, plus per-module
 * actuator settings, and moves them between a JSON file, this object and a live IConeDevice.
 * Deserialize reads a file into an instance, or returns null when the file is absent. LoadToDevice
 * pushes the values to the device as named properties and loads the first module's settings into
 * the three actuators. GetSettingsFromDevice builds an instance from the device's current state,
 * and Save writes it back as indented JSON.
 */
using System.Collections.Generic;
using System.Linq;
using ELBELIA.Devices;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.HM800;
using JS.Common.IO;
using Newtonsoft.Json;

namespace ELBELIA.Cone.Device
{
  public class ConeDeviceSettings
  {
    public int AlleyMarkerStartOffset { get; set; }

    public int AlleyMarkerStopOffset { get; set; }

    /// <summary>
    /// Builds a new instance on every get, so callers can change the result without touching later
    /// defaults.
    /// </summary>
    public static ConeDeviceSettings Defaults
    {
      get
      {
        return new ConeDeviceSettings()
               {
                 Modules = PlanterModuleSettings.Defaults,
                 SeedStartOffset = 150,
                 SeedStopOffset = 400,
                 AlleyMarkerStartOffset = 100,
                 AlleyMarkerStopOffset = 100,
                 EnableAlleyMarker = false,
                 PlotsPerPass = 1
               };
      }
    }

    public bool EnableAlleyMarker { get; set; }

    public List<PlanterModuleSettings> Modules { get; set; }

    public int PlotsPerPass { get; set; }

    public int SeedStartOffset { get; set; }

    public int SeedStopOffset { get; set; }

    public static ConeDeviceSettings Deserialize(string settingsPath, FileSystem fileSystem)
    {
      // A missing file yields null rather than defaults, so callers must handle null themselves.
      if (fileSystem.File.Exists(settingsPath))
      {
        var fileContents = fileSystem.File.ReadAllText(settingsPath);
        return JsonConvert.DeserializeObject<ConeDeviceSettings>(fileContents);
      }

      return null;
    }

    /// <summary>
    /// Snapshots the device's current values, with the actuator module as module one.
    /// </summary>
    public static ConeDeviceSettings GetSettingsFromDevice(IConeDevice coneDevice)
    {
      var settings = new ConeDeviceSettings
                     {
                       Modules = new List<PlanterModuleSettings>(),
                       SeedStartOffset = coneDevice.SeedStartDelay,
                       SeedStopOffset = coneDevice.SeedStopDelay,
                       AlleyMarkerStartOffset = coneDevice.AlleyMarkerStartDelay,
                       AlleyMarkerStopOffset = coneDevice.AlleyMarkerStopDelay,
                       EnableAlleyMarker = coneDevice.EnableAlleyMarker,
                       PlotsPerPass = coneDevice.PlotsPerPass
                     };
      var coneActuatorModuleSettings = PlanterModuleSettings.GetSettingsFromModule(coneDevice.ConeDeviceActuatorModule);
      settings.Modules.Add(coneActuatorModuleSettings);

      var numberOfModulesUsed = settings.Modules.Count;
      // Stored modules past the in-use count are appended unchanged so they are not lost on a
      // round trip. For example, with three stored modules and one in use, indexes 1 and 2 are
      // added and logged as modules 2 and 3.
      if (coneDevice.StoredSettings != null
          && coneDevice.StoredSettings.Modules != null
          && coneDevice.StoredSettings.Modules.Count > settings.Modules.Count)
      {
        for (int i = numberOfModulesUsed; i < coneDevice.StoredSettings.Modules.Count; i++)
        {
          coneDevice.Logger.InfoFormatted("Found stored module settings for module number {0} which is not currently in use", i + 1);
          settings.Modules.Add(coneDevice.StoredSettings.Modules[i]);
        }
      }

      return settings;
    }

    /// <summary>
    /// Loads actuators 1 to 3 from the first module's settings, using indexes 0 to 2 within that
    /// module.
    /// </summary>
    private static void LoadSettingsToActuators(IConeDevice coneDevice, ConeDeviceSettings storedConeDeviceSettings, ref int actuatorNumber, IDeviceLogger logger, int moduleNumber)
    {
      ActuatorSettings.LoadSettingsToActuator(storedConeDeviceSettings.Modules.FirstOrDefault(), actuatorNumber, logger, moduleNumber, coneDevice.ConeDeviceActuatorModule.Actuator1, 0);
      ActuatorSettings.LoadSettingsToActuator(storedConeDeviceSettings.Modules.FirstOrDefault(), actuatorNumber, logger, moduleNumber, coneDevice.ConeDeviceActuatorModule.Actuator2, 1);
      ActuatorSettings.LoadSettingsToActuator(storedConeDeviceSettings.Modules.FirstOrDefault(), actuatorNumber, logger, moduleNumber, coneDevice.ConeDeviceActuatorModule.Actuator3, 2);
    }

    public void LoadToDevice(IConeDevice coneDevice)
    {
      LoadSettingsToModules(coneDevice, this);
    }

    /// <summary>
    /// Writes with System.IO directly rather than the FileSystem abstraction, and leaves out null
    /// properties.
    /// </summary>
    public void Save(string filepath)
    {
      var contents = JsonConvert.SerializeObject(this, Formatting.Indented,
        new JsonSerializerSettings
        {
          NullValueHandling = NullValueHandling.Ignore
        });
      System.IO.File.WriteAllText(filepath, contents);
    }

    protected internal void LoadSettingsToModules(IConeDevice coneDevice, ConeDeviceSettings settings)
    {
      // Actuator and module numbering start at 1 for the single actuator module.
      int actuatorNumber = 1;
      var logger = coneDevice.Logger;
      var storedConeDeviceSettings = coneDevice.StoredSettings;

      // A zero seed offset takes the first actuator's transition time and overwrites this
      // instance's value. For example, SeedStartOffset 0 with OpenTransitionTime 120 sends 120.
      // With no module or actuator, zero is sent as it is.
      if (SeedStopOffset == 0 || SeedStartOffset == 0)
      {
        var firstModule = settings.Modules.FirstOrDefault();
        var firstActuator = firstModule?.Actuators.FirstOrDefault();
        if (firstActuator != null)
        {
          if (SeedStopOffset == 0)
          {
            SeedStopOffset = firstActuator.CloseTransitionTime;
          }

          if (SeedStartOffset == 0)
          {
            SeedStartOffset = firstActuator.OpenTransitionTime;
          }
        }
      }

      // Runs after the zero fill-in so the device receives the resolved offsets.
      coneDevice.TrySetPropertyValue(ConeDevice.SeedStartOffsetPropertyName, SeedStartOffset);
      coneDevice.TrySetPropertyValue(ConeDevice.SeedStopOffsetPropertyName, SeedStopOffset);
      coneDevice.TrySetPropertyValue(ConeDevice.AlleyMarkerStartOffsetPropertyName, AlleyMarkerStartOffset);
      coneDevice.TrySetPropertyValue(ConeDevice.AlleyMarkerStopOffsetPropertyName, AlleyMarkerStopOffset);
      coneDevice.TrySetPropertyValue(ConeDevice.EnableAlleyMarkerPropertyName, EnableAlleyMarker);
      coneDevice.TrySetPropertyValue(ConeDevice.PlotsPerPassPropertyName, PlotsPerPass);

      LoadSettingsToActuators(coneDevice, settings, ref actuatorNumber, logger, 1);
    }
  }
}
