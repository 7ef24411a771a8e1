using System.IO;
using ELBELIA.Cone.Device;
using DorneBex.Core.IO;

namespace ELBELIA.Cone.Device
{
    /// <summary>
    /// Extensions for the <see cref = "IConeDevice" />
    /// </summary>
    public static class ConeDeviceExtensions
    {
        /// <summary>Gets the settings directory for the device
        /// </summary>
        /// <param name = "device" />The <see cref = "IConeDevice" />
        /// <returns>The settings directory</returns>
        public static DirectoryPath GetSettingsDirectory(this IConeDevice device)
        {
            // Settings live in a "Settings" folder directly under the configuration root, so every
            // device sharing that root shares this folder.
            return new DirectoryPath(System.IO.Path.Combine(device.Configuration.ConfigurationRoot, "Settings"));
        }

        /// <summary>Gets the settings path for the device
        /// </summary>
        /// <param name = "device" />The <see cref = "IConeDevice" />
        /// <returns>The settings path</returns>
        public static FilePath GetSettingsPath(this IConeDevice device)
        {
            // The file name is fixed, so every device under the same configuration root reads and
            // writes the same settings file.
            return ConeDeviceExtensions.GetSettingsDirectory(device).CombineWithFilePath("ConePlanterDeviceSettings.json");
        }
    }
}
