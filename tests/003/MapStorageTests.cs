// The map storage observer: the active map's plot dimensions reach the GNSS manager of an enabled attachment.
using ELBELIA.Gnss.Plugin;
using GARRINIX.Positioning;
using Xunit;

namespace Embedded.Tests.Gnss;

[Collection(GnssCollection.Name)]
public class MapStorageTests
{
    [Fact]
    public async Task Activated_map_sets_plot_length_alley_and_width_only_while_enabled()
    {
        await using var gnss = await GnssPluginHost.Load();
        var host = gnss.Host;
        var manager = gnss.Attachment.Manager;
        // Read before any map, to show that a disabled attachment keeps these values.
        var before = (manager.PlotLength, manager.AlleyLength, manager.PlotWidth);
        await host.CreateAndActivateMap("off", 3, 4, plotLengthMeters: 4, plotWidthCentimeters: 60, alleyLengthMillimeters: 500);
        Assert.Equal(before, (manager.PlotLength, manager.AlleyLength, manager.PlotWidth));

        await gnss.FeedEmulator(gnss.Attachment, new ManualEmulatorNavigator(), new GnssPosition(41.751367, -111.811878, 2000));
        Assert.True(await host.EnableDevice(gnss.Attachment));
        await host.CreateAndActivateMap("on", 3, 4, plotLengthMeters: 5, plotWidthCentimeters: 76.2, alleyLengthMillimeters: 900);
        // The values arrive asynchronously; once plot length is 5 the other two are set too. Alley
        // comes through in millimetres and width in centimetres, as they were given to the map.
        await Wait.Until(() => manager.PlotLength == 5, what: "the map's plot length");
        Assert.Equal(900, manager.AlleyLength);
        Assert.Equal(76.2, manager.PlotWidth);
    }
}
