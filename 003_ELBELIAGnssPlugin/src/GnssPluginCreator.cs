/*
 * Plugin creator for the GNSS note-taking device: it supplies the plugin's manifest and container
 * registrations, builds the device and its companion providers, hands them to the host as services
 * and disposes them on teardown. The providers live in instance fields shared between calls, and
 * RegisterServices reads what CreatePlugin fills, so it must come after it.
 * LoadGnssStandAlonePlugin creates a creator instance, wraps it in a Plugin<IDevice>, loads it and
 * adds it to the plugin registry.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Reflection;
using System.Threading.Tasks;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Storage;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using GARRINIX.Ntrip;
using DorneBex.Mvvm;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ELBELIA.Plugins;
using ELBELIA.Plugins.Hosting;
using DorneBex.CodeGen;
using DorneBex.Core;
using SELVEREN.Common.Core.IO;
using DorneBex.Core.Timers;
using GARRINIX;
using DorneBex.Settings;
using SELVEREN.Common;

namespace ELBELIA.Gnss.Plugin;

public class GnssPluginCreator : IPluginCreator, IPluginServiceConfigurer
{
    /// <summary>
    /// Static, so the manifest is built once per process and shared by every creator instance and
    /// by LoadGnssStandAlonePlugin.
    /// </summary>
    private static PluginManifest? _manifest;

    private GnssAttachmentDiagnostics? _diagnosticProvider;
    private IMainMenuButtonProvider? _fieldLayoutMainMenuProvider;
    private GnssMapStorageObserver? _mapObserver;
    private GnssNoteTakingMapServices? _mapServices;
    private GnssNoteTakingDevice? _plugin;
    private GnssAttachmentQuadScreenProvider? _quadScreenProvider;
    private GnssAttachmentSettingsProvider? _settingsProvider;

    /// <summary>
    /// Private, so the only instance is the one LoadGnssStandAlonePlugin makes.
    /// </summary>
    private GnssPluginCreator()
    {
    }

    /// <summary>
    /// Built lazily on first access through ??=; the version fields are read from the executing
    /// assembly at that moment.
    /// </summary>
    public static PluginManifest BuiltinManifest =>
        _manifest ??= new PluginManifest
        {
            DeveloperKey = "We Are Watching",
            DisplayName = Properties.Resources.GNSSNoteTaking,
            PluginName = "GNSSNoteTakingDevice",
            PluginVersion = Assembly.GetExecutingAssembly().GetMajorMinorPatchVersion(),
            PluginInformationalVersion = Assembly.GetExecutingAssembly().GetInformationalVersion(),
            PluginType = PluginType.Basic,
            PluginFileType = PluginFileType.Dll,
            RelativeInstallPath = Properties.Resources.GNSSNoteTaking,
            PluginImageRelativePath = "NotebookEdit",
            PluginId = Guid.Parse("{6461A3BA-5A5A-4054-9EEB-F1D628F861A7}"),
            PluginToken = "MPGN"
        };

    /// <summary>
    ///     Creates the <see cref="GnssNoteTakingDevice" />
    /// </summary>
    /// <param name="configuration">
    ///     plugin configuration. <see cref="PluginConfiguration" />
    /// </param>
    /// <param name="serviceProvider">
    ///     service provider for getting standard services.
    ///     <see cref="IServiceProvider" />
    /// </param>
    /// <returns>
    ///     Task
    /// </returns>
    public Task<IEnableable> CreatePlugin(PluginConfiguration configuration, IServiceProvider serviceProvider)
    {
        var loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
        var logger = loggerFactory.CreateLogger<GnssPluginCreator>();
        var viewFactory = serviceProvider.GetRequiredService<IViewFactory>();
        var viewModelLocator = serviceProvider.GetRequiredService<IViewModelLocator>();
        var mapManager = serviceProvider.GetRequiredService<IMapProjectManager>();
        var mapProjectManager = serviceProvider.GetRequiredService<IMapProjectManager>();
        var fieldObserver = serviceProvider.GetRequiredService<IFieldObserver>();

        // A second call returns the device already built and logs a warning instead of building
        // another set; the services above are still resolved first.
        if (_plugin is not null)
        {
            logger.LogWarning("GNSS Plugin was already created previously");
            return Task.FromResult<IEnableable>(_plugin);
        }
        
        var preciseTimerProvider = serviceProvider.GetRequiredService<IPreciseTimerProvider>();
        // The device is built first because the diagnostics, settings and map observer
        // constructors below each take it.
        _plugin = new GnssNoteTakingDevice(configuration, serviceProvider, preciseTimerProvider, loggerFactory);

        _diagnosticProvider = new GnssAttachmentDiagnostics(_plugin, mapManager, viewFactory, viewModelLocator,
            loggerFactory);

        _settingsProvider = new GnssAttachmentSettingsProvider(_plugin,
            serviceProvider.GetRequiredService<IApplicationSettingsProvider>(),
            serviceProvider.GetRequiredService<IViewFactory>(),
            serviceProvider.GetRequiredService<IViewModelLocator>(),
            loggerFactory);

        _mapObserver = new GnssMapStorageObserver(mapManager, _plugin,
            loggerFactory.CreateLogger<GnssMapStorageObserver>());

        // Resolved from the container rather than constructed here; DestroyPlugin disposes it
        // along with the others.
        _quadScreenProvider = serviceProvider.GetRequiredService<GnssAttachmentQuadScreenProvider>();
            
        _mapServices =
            new GnssNoteTakingMapServices(mapProjectManager, fieldObserver, loggerFactory);

        _fieldLayoutMainMenuProvider = new FieldLayoutMainMenuButtonProvider(mapManager, serviceProvider.GetRequiredService<IDevicePluginProviderFacade<IDevice>>(),
            loggerFactory, showFieldLayoutButton: true);

        return Task.FromResult<IEnableable>(_plugin);
    }

    /// <summary>
    /// Disposes the providers before the device they were built on, then nulls each field, so a
    /// later CreatePlugin builds a fresh device instead of returning the old one.
    /// </summary>
    public Task DestroyPlugin()
    {
        _diagnosticProvider = null;

        if (_settingsProvider is not null)
        {
            _settingsProvider.Dispose();
            _settingsProvider = null;
        }
        
        if (_mapObserver is not null)
        {
            _mapObserver.Dispose();
            _mapObserver = null;
        }

        if (_quadScreenProvider is not null)
        {
            _quadScreenProvider.Dispose();
            _quadScreenProvider = null;
        }

        if (_plugin is not null)
        {
            _plugin.Dispose();
            _plugin = null;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The null-forgiving operators assume CreatePlugin has already filled these fields; the device
    /// itself is registered as the key handler.
    /// </summary>
    public void RegisterServices(IPluginServiceRegistrar serviceRegistrar)
    {
        serviceRegistrar.RegisterService<IDiagnosticsProvider>(_diagnosticProvider!);
        serviceRegistrar.RegisterService<ISettingPanelProvider>(_settingsProvider!);
        serviceRegistrar.RegisterService<IQuadViewProvider>(_quadScreenProvider!);
        serviceRegistrar.RegisterService<IMapButtonProvider>(_mapServices!);
        serviceRegistrar.RegisterService<IKeyHandler>(_plugin!);

        serviceRegistrar.RegisterService(_fieldLayoutMainMenuProvider!);
    }

    /// <summary>
    /// Returns a new dictionary on each read, holding only the GNSS subgroup under the key
    /// "subgroup".
    /// </summary>
    public virtual ImmutableDictionary<string, object> ConfigurationData => ImmutableDictionary.CreateRange<string, object>([
        new("subgroup", ReservedPluginSubGroups.Gnss)
    ]);

    /// <summary>
    /// Adds the two composition roots' registrations, a singleton ISocketProvider and the view
    /// registerer to the plugin's service collection.
    /// </summary>
    public void ConfigureServices(PluginConfiguration pluginConfiguration, IServiceCollection serviceCollection)
    {
        DorlaRiaPluginCompositionRoot.Compose(serviceCollection);

        GarriNixCompositionRoot.Compose(serviceCollection);
        serviceCollection.AddSingleton<ISocketProvider, SocketProvider>();
        serviceCollection.AddViewRegisterer<DorlaRiaPluginViewRegisterer>();
    }
    
    /// <summary>
    /// Builds the configuration from BuiltinManifest and the host's plugin, manifest and
    /// configuration roots, then loads through Plugin&lt;IDevice&gt; with a fresh creator.
    /// </summary>
    public static async Task LoadGnssStandAlonePlugin(PluginConfiguration gnssAttachmentConfiguration, IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
    {
        var hostConfiguration = serviceProvider.GetRequiredService<PluginHostConfiguration>();
        var gnssPluginManifest = BuiltinManifest;
        var configuration = hostConfiguration.BuildPluginConfiguration(gnssPluginManifest);
        configuration.SetPaths(hostConfiguration.PluginsRoot, hostConfiguration.ManifestRoot, hostConfiguration.ConfigurationRoot);

        var gnssPluginCreator = new Plugin<IDevice>(configuration, serviceProvider,
            new GnssPluginCreator(), loggerFactory.CreateLogger<Plugin<IDevice>>());
        // Load is awaited before registration, so a Load that throws leaves nothing registered.
        await gnssPluginCreator.Load();
        // GetService returns null when no registry is registered; the null-forgiving operator
        // assumes one is.
        var pluginController = serviceProvider.GetService<IPluginRegistry>()!;
        pluginController.RegisterPlugin(gnssPluginCreator);
    }
}
