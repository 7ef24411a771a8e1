using ELBELIA.Alta.Plugins;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ELBELIA.Devices;

public static class GenericSettings
{
    #region Fields

    private const string SettingsDir  = "Settings";

    #endregion Fields

    #region Methods

    /// <summary>
    /// Reads the module's settings from "&lt;ConfigurationRoot&gt;/Settings/{ModuleName}Settings.json"
    /// (name/value pairs in each formatter's string form, as <see cref="DeviceSettings"/> stores
    /// them) and sets each one on the module. Returns false when there is no file or it cannot be
    /// read; a single value that fails to convert is logged and the rest still load.
    /// </summary>
    public static bool LoadSettings(DeviceModule module, PluginConfiguration configuration, ILogger logger)
    {
        var filePath = Path.Combine(configuration.ConfigurationRoot, SettingsDir, GetSettingsFilename(module));
        if (!File.Exists(filePath))
        {
            logger.LogInformation("No settings file {File} for {Module}", filePath, module.ModuleName);
            return false;
        }

        List<Setting>? stored;
        try
        {
            stored = JsonConvert.DeserializeObject<List<Setting>>(File.ReadAllText(filePath));
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to read settings file {File}", filePath);
            return false;
        }

        if (stored == null)
            return false;

        var values = stored.Where(s => s.Name != null).GroupBy(s => s.Name!).ToDictionary(g => g.Key, g => g.Last().Value);
        foreach (var category in ((ISettingsProvider)module).Settings)
        {
            foreach (var group in category.PropertyGroups)
            {
                foreach (var setting in group.Properties)
                {
                    if (!values.TryGetValue(setting.Name, out var text))
                        continue;

                    try
                    {
                        module.TrySetPropertyValue(setting.Name, setting.Formatter.GetValueFromString(text), true);
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, "Failed to set setting {Setting} with value {Value}", setting.Name, text);
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Writes the module's settings to "&lt;ConfigurationRoot&gt;/Settings/{ModuleName}Settings.json",
    /// creating the folder when needed.
    /// </summary>
    public static void SaveSettings(DeviceModule module, PluginConfiguration configuration, ILogger logger)
    {
        var directory = Path.Combine(configuration.ConfigurationRoot, SettingsDir);
        Directory.CreateDirectory(directory);
        var filePath = Path.Combine(directory, GetSettingsFilename(module));
        File.WriteAllText(filePath, JsonConvert.SerializeObject(DeviceSettings.GetModuleSettings(module), Formatting.Indented));
        logger.LogInformation("Saved settings of {Module} to {File}", module.ModuleName, filePath);
    }

    /// <summary>
    /// The module name is used verbatim, so each module gets its own file named like
    /// "GpsSettings.json".
    /// </summary>
    private static string GetSettingsFilename(IDeviceModule module)
    {
        return $"{module.ModuleName}Settings.json";
    }

    #endregion Methods
}
