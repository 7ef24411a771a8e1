/*
 * Sets up the sprayer plugin in the host's service container, creates it, and tears it down.
 * ConfigureServices registers the hardware stack, built from the container: firmware installer,
 * CAN port provider, command processors and the actuator module host. CreatePlugin then resolves
 * the device and its services, adds firmware search paths and keeps the services in fields.
 * RegisterServices passes those fields to the host, so it depends on a successful CreatePlugin.
 * DestroyPlugin unhooks the template icon handler, disposes some services and clears the fields,
 * so a later CreatePlugin resolves them again.
 */
using ELBELIA.Alta;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Spatial;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.Emulator;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Device.Actuators;
using ELBELIA.Sprayer.Device.Emulator;
using ELBELIA.Sprayer.Maps;
using ELBELIA.Sprayer.Properties;
using ELBELIA.Sprayer.Settings;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;
using System.Windows.Media;

namespace ELBELIA.Sprayer;

public class SprayerPluginCreator : IPluginCreator, IPluginServiceConfigurer
{
    /// <summary>
    /// Passed to the actuator module host as its module limit.
    /// </summary>
    private const int MaxNumActuatorModules = 3;
    private const string PluginLocalFirmwarePath = "Firmware";
    /// <summary>
    /// Combined with the plugin root, this climbs two folders above it. It is added as the first of
    /// the two firmware search paths.
    /// </summary>
    private const string RelativeFirmwarePath = @"..\..\Devices\H-SeriesGG\Firmware\v7";
    /// <summary>
    /// These fields are filled by CreatePlugin and cleared by DestroyPlugin. RegisterServices reads
    /// them with null-forgiving casts.
    /// </summary>
    private SprayerDiagnosticsProvider? _diagnosticsProvider;

    private ILogger<SprayerPluginCreator>? _logger;
    private MainMenuButtonInvalidator? _mainMenuButtonInvalidator;

    private SprayerSettingsProvider? _settingsProvider;
    private SprayControllerCanPortHandler? _sprayControllerCanPortHandler;
    private SprayerDevice? _sprayer;
    private SprayerHarvestService? _sprayerHarvestService;
    private SprayerHarvestSetup? _sprayerHarvestSetup;
    private SprayerHarvestWatcher? _sprayerHarvestWatcher;
    private SprayerMainMenuButtonProvider? _sprayerMainMenuButtons;
    private SprayerMapServices? _sprayerMapServices;
    private SprayerSpatialServices? _sprayerSpatialServices;
    private ITemplateContext? _templateContext;

    /// <summary>
    /// Calls after a successful creation return the same device and resolve nothing new.
    /// </summary>
    public Task<IEnableable> CreatePlugin(PluginConfiguration configuration, IServiceProvider serviceProvider)
    {
        // This guard returns early, so the search paths and the icon handler are added only on the
        // first successful call.
        if (_sprayer is not null)
        {
            return Task.FromResult((IEnableable) _sprayer);
        }

        // The logger is resolved outside the try blocks so the outer catch can log any failure.
        var loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();

        _logger = loggerFactory.CreateLogger<SprayerPluginCreator>();

        try
        {
            try
            {
                _templateContext = serviceProvider.GetRequiredService<ITemplateContext>();
                _templateContext.IconRequested += WhenTemplateIconRequested;

                var firmwareSearchProvider = serviceProvider.GetRequiredService<Device.SprayerFirmwareDevice>();
                _sprayer = serviceProvider.GetRequiredService<SprayerDevice>();
                var sprayerActuatorModuleHost = serviceProvider.GetRequiredService<IActuatorModuleHost<ISprayerActuatorModule>>();
                // Set here on the host that ConfigureServices registers as a singleton, so
                // everything that resolves it sees this setting.
                sprayerActuatorModuleHost.ConfigureHaltOnLimitSwitchTimeout(true);
                _sprayControllerCanPortHandler = serviceProvider.GetRequiredService<SprayControllerCanPortHandler>();

                // The shared firmware folder goes first, and then the plugin's own Firmware folder
                // below its root.
                firmwareSearchProvider.AddFirmwareSearchPath(Path.Combine(configuration.PluginRoot, RelativeFirmwarePath));
                firmwareSearchProvider.AddFirmwareSearchPath(Path.Combine(configuration.PluginRoot, PluginLocalFirmwarePath));

                _diagnosticsProvider = serviceProvider.GetRequiredService<SprayerDiagnosticsProvider>();
                _settingsProvider = serviceProvider.GetRequiredService<SprayerSettingsProvider>();
                _sprayerHarvestSetup = serviceProvider.GetRequiredService<SprayerHarvestSetup>();
                _sprayerMapServices = serviceProvider.GetRequiredService<SprayerMapServices>();
                _sprayerMainMenuButtons = serviceProvider.GetRequiredService<SprayerMainMenuButtonProvider>();
                _sprayerSpatialServices = serviceProvider.GetRequiredService<SprayerSpatialServices>();
                _sprayerHarvestWatcher = serviceProvider.GetRequiredService<SprayerHarvestWatcher>();
                _sprayerHarvestService = serviceProvider.GetRequiredService<SprayerHarvestService>();
                _mainMenuButtonInvalidator = serviceProvider.GetRequiredService<MainMenuButtonInvalidator>();
            }
            catch (FileNotFoundException e)
            {
                // check for missing references and display an error message
                if (e.Message.Contains("GIS") || e.Message.Contains("GNSS"))
                {
                    // Only a missing file whose message names GIS or GNSS shows this toast about
                    // the required GNSS attachment. Every missing file is still rethrown to the
                    // outer catch.
                    ToastNotificationPost.SendError(Resources.Applicator_plugin_requires_GNSS_attachment_to_be_installed, Resources.Applicator_Plugin_Failed_to_Load);
                }

                // rethrow the error
                throw;
            }
        }
        catch (Exception e)
        {
            // Clearing _sprayer keeps the early return in CreatePlugin from handing back a
            // half-set-up device, so a later call tries again.
            _logger.LogError(e, "Encountered an exception while creating sprayer plugin");
            _sprayer = null;
            throw;
        }

        return Task.FromResult((IEnableable) _sprayer);
    }

    /// <summary>
    /// Only the settings provider, spatial services, main menu buttons, CAN port handler and button
    /// invalidator are disposed here. Clearing _sprayer makes the next CreatePlugin resolve
    /// everything again.
    /// </summary>
    public Task DestroyPlugin()
    {
        // Unhooking the handler stops the template context from calling back into this creator
        // after teardown.
        if (_templateContext is not null)
        {
            _templateContext.IconRequested -= WhenTemplateIconRequested;
            _templateContext = null;
        }

        _diagnosticsProvider = null;
        _settingsProvider?.Dispose();
        _settingsProvider = null;
        _sprayerHarvestSetup = null;
        _sprayerMapServices = null;
        _sprayerSpatialServices?.Dispose();
        _sprayerSpatialServices = null;
        _sprayerMainMenuButtons?.Dispose();
        _sprayerMainMenuButtons = null;
        _sprayControllerCanPortHandler?.Dispose();
        _sprayControllerCanPortHandler = null;
        _sprayer = null;
        _mainMenuButtonInvalidator?.Dispose();
        _mainMenuButtonInvalidator = null;

        return Task.CompletedTask;
    }

    /// <summary>
    /// The fields must already be set by CreatePlugin, because the null-forgiving casts would pass
    /// null to the registrar otherwise.
    /// </summary>
    public void RegisterServices(IPluginServiceRegistrar serviceRegistrar)
    {
        serviceRegistrar.RegisterService((IDiagnosticsProvider) _diagnosticsProvider!);
        serviceRegistrar.RegisterService((ISettingPanelProvider) _settingsProvider!);
        serviceRegistrar.RegisterService((IHarvestSetup) _sprayerHarvestSetup!);
        // One map services object is registered under two interfaces, as map button provider and
        // map management service.
        serviceRegistrar.RegisterService((IMapButtonProvider) _sprayerMapServices!);
        serviceRegistrar.RegisterService((IMapManagementService) _sprayerMapServices!);
        serviceRegistrar.RegisterService((ISpatialScreenServiceProvider) _sprayerSpatialServices!);
        serviceRegistrar.RegisterService((IMainMenuButtonProvider) _sprayerMainMenuButtons!);
        serviceRegistrar.RegisterService((IHarvestService) _sprayerHarvestService!);
        // Registering the watcher as a harvest service is what connects it to the enter and exit
        // calls that set its IsInHarvest flag.
        serviceRegistrar.RegisterService((IHarvestService) _sprayerHarvestWatcher!);
    }

    /// <summary>
    /// A new dictionary is built on every read. It holds one "subgroup" entry set to
    /// ReservedPluginSubGroups.GrainGageDevice, and a derived creator can override it.
    /// </summary>
    public virtual ImmutableDictionary<string, object> ConfigurationData => ImmutableDictionary.CreateRange(
        new[] { new KeyValuePair<string, object>("subgroup", ReservedPluginSubGroups.GrainGageDevice) }
    );

    public void ConfigureServices(PluginConfiguration pluginConfiguration, IServiceCollection serviceCollection)
    {
        // These registrations go first, so any service type added again below wins when resolved
        // singly, because the container returns the last registration.
        SprayerCompositionRoot.Compose(serviceCollection);

        // Registered as transient, so every resolve creates a new, separate command registry.
        serviceCollection.AddTransient<IVCGCommandRegistry>(_ => new VCGCommandRegistry());
        // The lambda captures the plugin's configuration root, so the emulator provider is bound
        // to this plugin configuration.
        serviceCollection.AddSingleton<ISprayerHardwareEmulatorProvider>(
            c => new SprayerHardwareEmulatorProvider(pluginConfiguration.ConfigurationRoot, c.GetRequiredService<DorneBex.Core.Timers.ITimerProvider>(), c.GetRequiredService<ILoggerFactory>()));
        serviceCollection.AddSingleton<IFirmwareInstaller>(c => new VCGFirmwareInstaller(
            c.GetRequiredService<ISprayerFirmwareDevice>(),
            c.GetRequiredService<DorneBex.Core.IO.Ports.INamedSerialPortProvider>(),
            SprayerFirmwareDevice.FirmwareVersionRequirement,
            c.GetRequiredService<ILoggerFactory>()
        ));
        serviceCollection.AddSingleton<ICanPortProvider>(c => new CanPortProvider(
            c.GetRequiredService<ISprayerFirmwareDevice>(),
            c.GetRequiredService<IEmulatorProvider<Emulator>>(),
            c.GetRequiredService<DorneBex.Core.IO.Ports.INamedSerialPortProvider>(),
            c.GetRequiredService<ILoggerFactory>())
        );
        serviceCollection.AddSingleton<ICommandProcessorProvider>(c => new CommandProcessorProvider(
            c.GetRequiredService<ISprayerFirmwareDevice>(),
            c.GetRequiredService<DorneBex.Core.Timers.ITimerProvider>(),
            c.GetRequiredService<ILoggerFactory>())
        );
        serviceCollection.AddSingleton<ICommandProcessorHost>(c => new CommandProcessorHost(
            c.GetRequiredService<ICommandProcessorProvider>(),
            c.GetRequiredService<ICanPortProvider>(),
            c.GetRequiredService<ISprayerFirmwareDevice>(),
            c.GetRequiredService<ILogger<CommandProcessorHost>>())
        );
        // ICanPortHost resolves to the same ICommandProcessorHost singleton, not to a second host
        // instance.
        serviceCollection.AddSingleton<ICanPortHost>(c => c.GetRequiredService<ICommandProcessorHost>());
        // The host combines the command processor host, the firmware installer and the module
        // provider, and allows at most MaxNumActuatorModules, which is 3.
        serviceCollection.AddSingleton<IActuatorModuleHost<ISprayerActuatorModule>>(c =>
            new ActuatorModuleHost<ISprayerActuatorModule>(
                c.GetRequiredService<ICommandProcessorHost>(),
                c.GetRequiredService<ILogger<ActuatorModuleHost<ISprayerActuatorModule>>>(),
                c.GetRequiredService<IFirmwareInstaller>(),
                c.GetRequiredService<ISprayerActuatorModuleProvider>(),
                MaxNumActuatorModules
            )
        );

        serviceCollection.AddTransient<HostHeartbeatCommand>();

        serviceCollection.AddViewRegisterer<DorneBex.CodeGen.HMSprayerViewRegisterer>();
    }

    /// <summary>
    /// Colors template icons for traits whose names contain SprayTime or ActiveTreatment_, and
    /// leaves every other trait for other handlers.
    /// </summary>
    private void WhenTemplateIconRequested(object? sender, CreateIconEventArgs e)
    {
        // Events that another handler already claimed are left untouched.
        if (e.Handled)
        {
            return;
        }

        // This case-sensitive check runs before the ActiveTreatment_ check. For example,
        // "ActiveTreatment_SprayTime" gets the spray icon as well as the brush.
        if (e.TraitName.Contains("SprayTime"))
        {
            e.Brush = Brushes.SeaGreen;
            e.Icon = ButtonIcons.Spray;
            e.Handled = true;
        }
        else if (e.TraitName.Contains("ActiveTreatment_"))
        {
            // Only the brush is set here, so the icon stays whatever the event already held.
            e.Brush = Brushes.SeaGreen;
            e.Handled = true;
        }
    }
}
