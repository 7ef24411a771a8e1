/*
 * Saves a device's configurable settings to JSON and pushes them back later. GetSettings stores
 * each module's settings as name/string pairs keyed by module name. It then adds the device's own
 * settings under the device name, leaving out names already stored by a module. Serialize and
 * Deserialize move this structure to and from a file. LoadSettings walks the modules and then the
 * device, parsing each stored string back through the setting's formatter. The logger is not
 * serialized, so it has to come from the constructor or from Deserialize before loading, because
 * LoadSettingsToModule logs through it.
 */
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin
{
    [Serializable]
    public class DeviceSettings
    {
        /// <summary>
        /// JSON ignores this field, so it is unset after deserialization until Deserialize assigns
        /// it.
        /// </summary>
        [JsonIgnore] private ILogger _logger;

        public DeviceSettings()
        {
            
        }

        public DeviceSettings(ILogger<DeviceSettings> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Keys are module names plus, optionally, the device name. Values are setting name/value
        /// pairs in their string form.
        /// </summary>
        public Dictionary<string, List<Setting>> StoredSettings { get; set; }

        /// <summary>
        /// The logger is attached after JSON loading because the ignored field is never filled by
        /// the deserializer.
        /// </summary>
        public static DeviceSettings Deserialize(string filePath, ILogger<DeviceSettings> logger)
        {
            var fileContents = File.ReadAllText(filePath);
            var settings = JsonConvert.DeserializeObject<DeviceSettings>(fileContents);
            settings._logger = logger;
            return settings;
        }

        /// <summary>
        /// Flattens categories, groups and properties into one list, converting each value to text
        /// with the setting's own Formatter. A null exclusion list keeps every setting.
        /// </summary>
        public static List<Setting> GetModuleSettings(ISettingsProvider module, ICollection<string> excludeSettings = null)
        {
            var settings = new List<Setting>();
            foreach (var category in module.Settings)
            {
                foreach (var group in category.PropertyGroups)
                {
                    foreach (var setting in group.Properties)
                    {
                        if (excludeSettings == null || !excludeSettings.Contains(setting.Name))
                        {
                            var value = setting.Formatter.GetValueAsString(setting.Value);
                            settings.Add(new Setting(setting.Name, value));
                        }
                    }
                }
            }

            return settings;
        }

        /// <summary>
        /// Modules with no settings get no entry. Dictionary.Add throws if two modules share a
        /// ModuleName, or if a module is named like the device.
        /// </summary>
        public static DeviceSettings GetSettings(IDevice device, ILogger<DeviceSettings> logger)
        {
            var deviceSettings = new DeviceSettings(logger)
            {
                StoredSettings = new Dictionary<string, List<Setting>>()
            };

            var usedSettingNames = new List<string>();
            foreach (var module in device.DeviceModules)
            {
                var moduleSettings = GetModuleSettings(module);
                if (moduleSettings != null && moduleSettings.Any())
                {
                    foreach (var moduleSetting in moduleSettings)
                    {
                        usedSettingNames.Add(moduleSetting.Name);
                    }

                    deviceSettings.StoredSettings.Add(module.ModuleName, moduleSettings);
                }
            }

            // This is a direct cast, so a device that is not a ComponentContainer throws here.
            var component = (ComponentContainer)device;
            // Passing the module setting names keeps the device entry from repeating any setting
            // already stored under a module.
            var deviceStoredData = GetModuleSettings(component, usedSettingNames);
            if (deviceStoredData != null && deviceStoredData.Count > 0)
            {
                deviceSettings.StoredSettings.Add(device.Name, deviceStoredData);
            }

            return deviceSettings;
        }


        public static void Serialize(string filePath, DeviceSettings settings)
        {
            // A null or empty path is rejected before anything is serialized. An existing file at
            // the path is overwritten.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            var fileContents = JsonConvert.SerializeObject(settings, Formatting.Indented);
            File.WriteAllText(filePath, fileContents);
        }

        public static void Serialize(string filepath, IDevice device, ILogger<DeviceSettings> logger)
        {
            var settings = GetSettings(device, logger);
            Serialize(filepath, settings);
        }

        /// <summary>
        /// Modules are restored before the device-level entry. The device entry is applied only
        /// when it was stored and the device is a ComponentContainer.
        /// </summary>
        public void LoadSettings(IDevice device)
        {
            foreach (var module in device.DeviceModules)
            {
                LoadSettingsToModule(module, module.ModuleName);
            }

            if (StoredSettings.ContainsKey(device.Name))
            {
                var component = device as ComponentContainer;
                if (component != null)
                {
                    LoadSettingsToModule(component, device.Name);
                }
            }
        }

        public void LoadSettingsToModule(IComponentContainer deviceModule, string moduleName)
        {
            // A module with no stored entry only logs a warning and is left unchanged.
            if (!StoredSettings.TryGetValue(moduleName, out var moduleSettings))
            {
                _logger.LogWarning("Failed to find module settings for {Module}", moduleName);
                return;
            }

            // ToDictionary throws if the stored list repeats a setting name.
            var stringSettings = moduleSettings.ToDictionary(tuple => tuple.Name, tuple => tuple.Value);

            foreach (var category in ((ISettingsProvider)deviceModule).Settings)
            {
                foreach (var group in category.PropertyGroups)
                {
                    foreach (var setting in group.Properties)
                    {
                        if (stringSettings.ContainsKey(setting.Name))
                        {
                            try
                            {
                                // A value that fails to parse or set is logged and skipped, so one
                                // bad setting does not stop the rest from loading.
                                var value = setting.Formatter.GetValueFromString(stringSettings[setting.Name]);
                                deviceModule.TrySetPropertyValue(setting.Name, value, true);
                            }
                            catch (Exception e)
                            {
                                _logger.LogError(e, "Failed to set setting {Setting} with value {Value}", setting.Name, stringSettings[setting.Name]);
                            }
                        }
                        else
                        {
                            _logger.LogWarning("Could not find a stored setting for {Setting}", setting.Name);
                        }
                    }
                }
            }
        }
    }
}
