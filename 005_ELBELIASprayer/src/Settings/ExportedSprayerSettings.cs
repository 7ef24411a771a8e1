/*
 * Pairs sprayer device settings with an opaque GNSS settings string and round-trips both through
 * one indented Newtonsoft.Json document.
 */
using Newtonsoft.Json;

namespace ELBELIA.Sprayer.Settings;

public record ExportedSprayerSettings(SprayerDeviceSettings SprayerSettings, string GnssSettings)
{
    public static ExportedSprayerSettings Deserialize(string json)
    {
        return JsonConvert.DeserializeObject<ExportedSprayerSettings>(json);
    }

    public string Serialize()
    {
        return JsonConvert.SerializeObject(this, Formatting.Indented);
    }
}
