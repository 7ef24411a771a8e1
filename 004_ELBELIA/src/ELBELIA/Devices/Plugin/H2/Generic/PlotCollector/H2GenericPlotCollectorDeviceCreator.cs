/*
 * Creates the generic H2 plot collector device for the plugin host, building on the grain gage
 * creator. Its configuration data tags the plugin with the grain-gage subgroup. ConfigureServices
 * adds the generic H2 services and view registerer after the base registrations. CreateDevice
 * resolves the scripting, serial-port, timer and logging services, builds an
 * H2GenericPlotCollectorDevice from the configuration roots, and adds a firmware search path next
 * to the plugin.
 */
namespace ELBELIA.Devices.Plugin.H2.Generic.PlotCollector;

using System.Collections.Immutable;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices.HSeriesGG;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG;
using ELBELIA.Plugins;
using DorneBex.CodeGen;
using DorneBex.Core.IO;
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using DorneBex.Mvvm;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

public class H2GenericPlotCollectorDeviceCreator : H2GrainGageDeviceCreator
{
    public override ImmutableDictionary<string, object?> ConfigurationData
    {
        get
        {
            // Builds the dictionary on the first read and stores it in InternalConfigurationData,
            // so later reads return that same instance.
            return this.InternalConfigurationData ??= ImmutableDictionary.CreateRange(
            [
                new KeyValuePair<string, object?>("subgroup", ReservedPluginSubGroups.GrainGageDevice),
            ]);
        }
    }

    public override void ConfigureServices(PluginConfiguration pluginConfiguration,
        IServiceCollection serviceCollection)
    {
        // Base registrations come first, then the generic H2 composition, then the view
        // registerer.
        base.ConfigureServices(pluginConfiguration,
            serviceCollection);

        H2GenericPluginCompositionRoot.Compose(serviceCollection);

        serviceCollection.AddViewRegisterer<HMH2GenericPluginViewRegisterer>();
    }

    protected override Task<H2GrainGage?> CreateDevice(PluginConfiguration configuration, IServiceProvider serviceProvider)
    {
        // The first three services are resolved with GetRequiredService, which throws if one is
        // missing. The logger factory uses GetService, so a null may be passed to the device.
        var genericScriptRunner = serviceProvider.GetRequiredService<IScriptingService>()
            .CreateScriptRunner();
        var serialPortProvider = serviceProvider.GetRequiredService<INamedSerialPortProvider>();
        var timerProvider = serviceProvider.GetRequiredService<ITimerProvider>();
        var loggerFactory = serviceProvider.GetService<ILoggerFactory>();
        var device = new H2GenericPlotCollectorDevice(this.Configuration.ConfigurationRoot,
                this.Configuration.PluginRoot,
                serialPortProvider,
                timerProvider,
                genericScriptRunner,
                loggerFactory);
        // The path climbs two levels from the plugin root into the H-SeriesGG device's firmware
        // folder.
        device.AddFirmwareSearchPath(this.Configuration.PluginRoot.Combine(@"..\..\Devices\H-SeriesGG\Firmware\v7"));
        // Construction is synchronous, so the device is returned in an already completed task.
        return Task.FromResult<H2GrainGage?>(device);
    }

    protected override string FindImage()
    {
        // A fixed image key, whatever the configuration says.
        return "GenericHarvest";
    }
}
