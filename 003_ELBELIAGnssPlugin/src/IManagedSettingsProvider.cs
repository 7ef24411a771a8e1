/*
 * Contract for exporting settings through GetSettings and restoring them through LoadSettings.
 */
using ELBELIA.Devices.DeviceProperties;
using System.Collections.Generic;

namespace ELBELIA.Gnss.Plugin
{
    public interface IManagedSettingsProvider
    {
        IEnumerable<Setting> GetSettings();

        void LoadSettings(IEnumerable<Setting> settings);
    }
}
