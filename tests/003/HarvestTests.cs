// The harvest setup (AB line capture offered for a weighing collector on a map without AB lines) and the harvest
// services (leaving harvest stops plot tracking).
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin;
using GARRINIX.Geometry;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Embedded.Tests.Gnss;

[Collection(GnssCollection.Name)]
public class HarvestTests
{
    [Fact]
    public async Task Ab_line_capture_setup_is_offered_only_for_a_weighing_collector_on_a_map_without_ab_lines()
    {
        await using var gnss = await GnssPluginHost.Load();
        var host = gnss.Host;
        await host.CreateAndActivateMap("field", 4, 4);
        var storage = host.Maps.MapAccess.Storage;
        // The setup service is asked of the GNSS plugin itself. Both lookups must succeed or the
        // test fails on the null.
        var setup = host.GetService<IHarvestSetup>(host.FindPlugin<GnssAttachmentPluginCreator>()!)!;
        var navigation = new NavigationData(new PlotPosition(1, 1), default);
        // Each call builds a new collector whose only data source has the given name, so the name
        // alone decides which screens come back.
        Task<IReadOnlyList<IHarvestSetupViewProvider>> Screens(string dataSource) => setup.GetHarvestSetupScreens(storage,
            new HarvestSetupPayload(new Collector(host.LoggerFactory, dataSource), navigation), host.ViewFactory, null!, host.LoggerFactory);

        Assert.IsType<HarvestAbLineCaptureSetupViewProvider>(Assert.Single(await Screens("PlotWeight")));
        Assert.Empty(await Screens("Moisture"));
        // One AB line on the map is enough: the same weighing collector then gets no screen.
        await storage.SaveABLines([new FieldABLine(new Point2D(41.75, -111.81), new Point2D(41.76, -111.81), default, 4, 4)]);
        Assert.Empty(await Screens("PlotWeight"));
    }

    [Fact]
    public async Task Leaving_harvest_stops_plot_tracking()
    {
        await using var gnss = await GnssPluginHost.Load();
        var host = gnss.Host;
        var services = host.GetService<IHarvestService>(host.FindPlugin<GnssAttachmentPluginCreator>()!)!;
        await gnss.Attachment.AttachToCollector(new Collector(host.LoggerFactory, "Weight"));
        // Entering harvest with a null argument still works and offers no harvest buttons.
        await services.OnEnterHarvest(null!);
        Assert.Empty(services.HarvestButtons);
        // Tracking is started by hand so that leaving harvest has something to stop.
        gnss.Attachment.PlotPositionTracker!.Start();
        Assert.True(gnss.Attachment.IsTracking);

        await services.OnExitHarvest();
        Assert.False(gnss.Attachment.IsTracking);
    }
}

/// <summary>A plot collector with one data source, as a harvest plugin would hand it over.</summary>
internal sealed class Collector : Device, IPlotCollector
{
    /// <summary>
    /// The property is registered detached and marked as a data source. Its name is what the
    /// harvest setup checks.
    /// </summary>
    public Collector(ILoggerFactory loggerFactory, string dataSource) : base(loggerFactory) =>
        RegisterDetachedProperty<double>(dataSource, new DevicePropertyMetadata(dataSource), new DevicePropertyValueMetadata()).AsDataSource();

    public override string Name => "Collector";
    public bool CollectionEnabled => IsEnabled;
    public CollectionMode CollectionMode => default;
    public bool IsCycling => false;
    public bool IsPlotInProgress => false;
    public int TotalObservers => 1;
    public Task StopCollection() => Task.CompletedTask;
    public event EventHandler<CollectionEnabledChangedArgs>? CollectionEnabledChanged;
    public event EventHandler<CollectionEventArgs>? CycleStarted;
    public event EventHandler<CollectionEventArgs>? CycleCompleted;
    protected override Task<bool> EnableDevice() => Task.FromResult(true);
    protected override Task DisableDevice() => Task.CompletedTask;
}
