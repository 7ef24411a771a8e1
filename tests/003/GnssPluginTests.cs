// Both GNSS plugins load as the host loads them, register their services and are destroyed; the note-taking
// device's enable rules.
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using ELBELIA.Devices;
using ELBELIA.Gnss.Plugin;
using ELBELIA.Plugins;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Embedded.Tests.Gnss;

[Collection(GnssCollection.Name)]
public class GnssPluginTests
{
    private static readonly GnssPosition Start = new(41.751367, -111.811878, 2000);

    [Fact]
    public async Task Both_plugins_load_register_their_services_and_are_destroyed()
    {
        await using var gnss = await GnssPluginHost.Load();
        var host = gnss.Host;
        var attachmentPlugin = host.FindPlugin<GnssAttachmentPluginCreator>()!;
        var notePlugin = host.FindPlugin<GnssPluginCreator>()!;
        // Loading the attachment plugin also loads the note-taking plugin, so there are two.
        Assert.Equal(2, host.Plugins.Count);
        Assert.Same(gnss.Attachment, attachmentPlugin.Instance);
        Assert.Same(gnss.NoteTaking, notePlugin.Instance);
        Assert.Equal("GNSSNoteTakingDevice", notePlugin.Configuration.Manifest!.PluginName);

        // The attachment device itself serves as the collection-aware service and the key handler.
        Assert.Same(gnss.Attachment, host.GetService<ICollectionAware>(attachmentPlugin));
        Assert.Same(gnss.Attachment, host.GetService<IKeyHandler>(attachmentPlugin));
        Assert.NotNull(host.GetService<IDiagnosticsProvider>(attachmentPlugin));
        Assert.NotNull(host.GetService<ISettingPanelProvider>(attachmentPlugin));
        Assert.NotNull(host.GetService<IHarvestService>(attachmentPlugin));
        Assert.NotNull(host.GetService<IMapButtonProvider>(attachmentPlugin));
        Assert.NotNull(host.GetService<IQuadViewProvider>(attachmentPlugin));
        Assert.NotNull(host.GetService<IMainMenuButtonProvider>(attachmentPlugin));
        Assert.NotNull(host.GetService<IHarvestSetup>(attachmentPlugin));

        Assert.Same(gnss.NoteTaking, host.GetService<IKeyHandler>(notePlugin));
        Assert.NotNull(host.GetService<IDiagnosticsProvider>(notePlugin));
        Assert.NotNull(host.GetService<ISettingPanelProvider>(notePlugin));
        Assert.NotNull(host.GetService<IQuadViewProvider>(notePlugin));
        Assert.NotNull(host.GetService<IMapButtonProvider>(notePlugin));
        Assert.NotNull(host.GetService<IMainMenuButtonProvider>(notePlugin));

        // The attachment's data sources (position, offset latitude/longitude) get their trait icons.
        Assert.Contains(gnss.Attachment.OffsetLatitudeDatasource.Name, host.Templates.TraitIcons.Keys);
        Assert.Contains(((GnssModule)gnss.Attachment.GnssModule).PositionDatasource.Name, host.Templates.TraitIcons.Keys);

        var attachment = gnss.Attachment;
        // A receiver is fed first so the module has a device when the attachment is enabled.
        await gnss.FeedEmulator(attachment, new ManualEmulatorNavigator(), Start);
        Assert.True(await host.EnableDevice(attachment));
        // Unloading must disable the enabled attachment, close its module's connection, clear the
        // instance and drop the registered services.
        await host.UnloadAll();
        Assert.Empty(host.Plugins);
        Assert.False(attachment.IsEnabled);
        Assert.False(attachment.GnssModule.ConnectionAvailable);
        Assert.Null(attachmentPlugin.Instance);
        Assert.Empty(notePlugin.RegisteredServices);
    }

    [Fact]
    public async Task Note_taking_device_refuses_beside_another_gnss_plugin_or_an_active_plot_collector()
    {
        await using var gnss = await GnssPluginHost.Load();
        var host = gnss.Host;
        await gnss.FeedEmulator(gnss.Attachment, new ManualEmulatorNavigator(), Start);
        // The note-taking device's emulator is kept so it can be fed again after a disable.
        var emulator = await gnss.FeedEmulator(gnss.NoteTaking, new ManualEmulatorNavigator(), Start);

        // Only one GNSS plugin at a time, either way round.
        Assert.True(await host.EnableDevice(gnss.Attachment));
        // Through the host a refused enable returns false; calling Enable directly throws instead.
        Assert.False(await host.EnableDevice(gnss.NoteTaking));
        Assert.False(gnss.NoteTaking.IsEnabled);
        await gnss.Attachment.Disable(true);
        Assert.True(await host.EnableDevice(gnss.NoteTaking));
        Assert.False(await host.EnableDevice(gnss.Attachment));
        await gnss.NoteTaking.Disable(true);

        // A plot collector enabled first keeps it off; one enabled later is refused while it is on.
        var collectorPlugin = await host.LoadPlugin(new CollectorCreator());
        var collector = (Collector)collectorPlugin.Instance!;
        Assert.True(await host.EnableDevice(collector));
        // An enabled plot collector makes the device's own Enable throw DeviceEnableException.
        await Assert.ThrowsAsync<DeviceEnableException>(() => gnss.NoteTaking.Enable());
        Assert.False(gnss.NoteTaking.IsEnabled);
        await collector.Disable(true);
        // Disabling cleared the module's emulator flag, so the emulator is fed again before the
        // next enable.
        await gnss.Feed(gnss.NoteTaking, emulator);
        Assert.True(await host.EnableDevice(gnss.NoteTaking));
        // While the note-taking device is on, a plot collector's enabling is refused by throwing.
        Assert.Throws<DeviceEnableException>(() => host.Registry.RaisePlotCollectorEnabling(collector));

        // On its own it is a GNSS source: the manager offsets the module's positions.
        var offsets = 0;
        // The count is incremented by the manager's event and read by the polling test thread,
        // hence Interlocked.
        gnss.NoteTaking.Manager.OffsetPositionReceived += (_, _) => Interlocked.Increment(ref offsets);
        emulator.Unpause();
        await Wait.Until(() => offsets >= 3, what: "offset positions from the note-taking device");
    }

    private sealed class CollectorCreator : IPluginCreator
    {
        public System.Collections.Immutable.ImmutableDictionary<string, object> ConfigurationData =>
            System.Collections.Immutable.ImmutableDictionary<string, object>.Empty;

        public Task<IEnableable> CreatePlugin(PluginConfiguration configuration, IServiceProvider serviceProvider) =>
            Task.FromResult<IEnableable>(new Collector((ILoggerFactory)serviceProvider.GetService(typeof(ILoggerFactory))!, "Weight"));

        public void RegisterServices(IPluginServiceRegistrar serviceRegistrar)
        {
        }

        public Task DestroyPlugin() => Task.CompletedTask;
    }
}
