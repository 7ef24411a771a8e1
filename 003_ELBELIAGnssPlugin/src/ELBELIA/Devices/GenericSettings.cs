using Newtonsoft.Json;

namespace ELBELIA.Devices;

public static class GenericSettings
{
    #region Fields

    private const string SettingsDir  = "Settings";

    #endregion Fields

    #region Methods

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
