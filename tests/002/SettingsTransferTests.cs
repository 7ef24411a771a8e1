// The cone's settings panel: export writes the cone's stored settings (and the GNSS attachment's state) to the file
// picked; import stops the cone, asks, applies the file's cone values and restores the cone with them.
using DorneBex.Mvvm.Notification;
using ELBELIA.Alta.Setup;
using ELBELIA.Cone.Settings;
using Embedded.Tests.Gnss;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Embedded.Tests.Cone;

[Collection(GnssCollection.Name)]
public sealed class SettingsTransferTests
{
    [Fact]
    public async Task ExportThenImportOfAnEditedFile_AppliesAndKeepsTheImportedValues()
    {
        await using var cone = await ConeHost.Load();
        var host = cone.Host;
        // The settings panel is the cone plugin's ISettingPanelProvider.
        var panel = (ConeSettingsProvider)host.GetService<ISettingPanelProvider>(cone.Plugin)!;
        var file = Path.Combine(host.RootDirectory, "exported.json");
        host.FilePicker.NextPath = file;

        await panel.ExportSettingsCommand.ExecuteAsync(null);
        var exported = JObject.Parse(File.ReadAllText(file));
        // 150 ms is the cone's stored start lead time before any edit.
        Assert.Equal(150, (int)exported["ConeSettings"]!["ConeStartLeadTime"]!);
        Assert.NotNull((string?)exported["GnssSettings"]);

        exported["ConeSettings"]!["ConeStartLeadTime"] = 400;
        exported["ConeSettings"]!["PlotsPerPass"] = 3;
        // Actuator index 2 of module 0 is checked below as the alley actuator's open time.
        exported["ConeSettings"]!["Modules"]![0]!["Actuators"]![2]!["OpenStateTime"] = 1500;
        File.WriteAllText(file, exported.ToString());
        // Confirms the import question. Any other dialog gets null.
        NotificationCenter.Answer = record => record.Actions.FirstOrDefault(a => a.Text == "Yes");
        try
        {
            await panel.ImportSettingsCommand.ExecuteAsync(null);
        }
        finally
        {
            NotificationCenter.Answer = null;
        }

        var device = cone.Cone;
        // Import stops the cone, so this proves it was restored afterwards.
        Assert.True(device.IsEnabled);
        Assert.Equal((400, 3, 1500), (device.ConeStartLeadTime, device.PlotsPerPass, device.AlleyActuator.OpenStateTime));
        // The edited values must also reach the cone's settings file, not only the live device.
        var saved = ConeDeviceSettings.Deserialize(new DorneBex.Core.IO.FilePath(cone.SettingsFile))!;
        Assert.Equal((400, 3, 1500), (saved.ConeStartLeadTime, saved.PlotsPerPass, saved.Modules[0].Actuators[2].OpenStateTime));
    }
}
