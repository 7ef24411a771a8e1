// The attachment's settings panel as the host persists it: state out, settings changed, state restored.
using ELBELIA.Alta.Setup;
using ELBELIA.Gnss.Plugin;
using Xunit;

namespace Embedded.Tests.Gnss;

[Collection(GnssCollection.Name)]
public class SettingsTests
{
    [Fact]
    public async Task Persistable_state_restores_the_settings_it_was_taken_with()
    {
        await using var gnss = await GnssPluginHost.Load();
        var panel = (IPersistableSettingPanelProvider)gnss.Host.GetService<ISettingPanelProvider>(
            gnss.Host.FindPlugin<GnssAttachmentPluginCreator>()!)!;
        var attachment = gnss.Attachment;
        attachment.Manager.LengthOffset = 1.25;
        attachment.BaudRate = 38400;
        attachment.TripOrigin = TripOrigin.OffsetPosition;

        var state = panel.GetPersistableState();
        attachment.Manager.LengthOffset = -3;
        attachment.BaudRate = 4800;
        attachment.TripOrigin = TripOrigin.AntennaPosition;
        await panel.RestoreState(state);

        Assert.Equal(1.25, attachment.Manager.LengthOffset);
        Assert.Equal(38400, attachment.BaudRate);
        Assert.Equal(TripOrigin.OffsetPosition, attachment.TripOrigin);
        // Restored settings are saved: a fresh host on the same folder loads them.
        var settingsFile = Directory.GetFiles(gnss.Host.Configuration.ConfigurationRoot, "GnssAttachmentSettings.json", SearchOption.AllDirectories);
        Assert.Contains("38400", File.ReadAllText(Assert.Single(settingsFile)));
        // Disabled, the panel offers only the port detector (console and NTRIP need the device on).
        Assert.Single(panel.PanelItems);
    }
}
