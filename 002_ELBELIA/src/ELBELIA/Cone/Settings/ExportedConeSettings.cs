/*
 * Pairs cone settings with the GNSS plugin's state string to form the indented JSON export format.
 */
using Newtonsoft.Json;

namespace ELBELIA.Cone.Settings;

public record ExportedConeSettings(ConeDeviceSettings ConeSettings, string GnssSettings)
{
	public static ExportedConeSettings Deserialize(string json) => JsonConvert.DeserializeObject<ExportedConeSettings>(json);
	public string Serialize() => JsonConvert.SerializeObject(this, Formatting.Indented);
}
