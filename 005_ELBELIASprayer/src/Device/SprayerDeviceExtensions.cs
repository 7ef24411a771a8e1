/*
 * Derives a device's settings folder, a Settings subfolder of its configuration root, and the JSON
 * settings file path inside that folder.
 */
using System.IO;
using DorneBex.Core.IO;

namespace ELBELIA.Sprayer.Device;

public static class SprayerDeviceExtensions
{
    public static DirectoryPath GetSettingsDirectory(this ISprayerDevice device)
    {
        return new DirectoryPath(Path.Combine(device.Configuration.ConfigurationRoot, "Settings"));
    }

    public static FilePath GetSettingsPath(this ISprayerDevice device)
    {
        // Built on GetSettingsDirectory, so both paths stay in step.
        return device.GetSettingsDirectory().CombineWithFilePath("ApplicatorDeviceSettings.json");
    }
}
