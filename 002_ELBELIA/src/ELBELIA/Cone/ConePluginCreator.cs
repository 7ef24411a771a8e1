/*
 * Builds the cone plugin's whole object graph from the host's service provider on the first
 * CreatePlugin call and keeps the pieces in fields. Later calls return the same cone device.
 * Construction goes in this order: command registry, firmware device, cone device, controller, CAN
 * port, command processor and actuator hosts, then the Initialize calls that join them, and
 * finally the settings, diagnostics and harvest providers. RegisterServices hands the four
 * providers to the host, so it depends on a successful CreatePlugin. DestroyPlugin clears the
 * providers, disposes the CAN handler and the cone, and so allows a later rebuild.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Threading.Tasks;
using ELBELIA.Alta;
using ELBELIA.Alta.Exceptions;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Storage;
using ELBELIA.Cone.Device;
using ELBELIA.Cone.Device.Actuators;
using ELBELIA.Cone.Device.Emulator;
using ELBELIA.Cone.Maps;
using ELBELIA.Cone.Settings;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.Emulator;
using ELBELIA.Plugins;
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using DorneBex.Mvvm;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Cone;

public class ConePluginCreator : IPluginCreator, IPluginServiceConfigurer
{
    /// <summary>
    /// Added to the firmware search path after being combined with the plugin root, so it points
    /// two directories above that root.
    /// </summary>
    private const string RelativeFirmwarePath = @"..\..\Devices\H-SeriesGG\Firmware\v7";

    /// <summary>
    /// Requires firmware version 7.56.0 or later; the installer built in CreatePlugin receives this
    /// requirement.
    /// </summary>
    private readonly FirmwareVersionRequirement _firmwareVersionRequirement =
        FirmwareVersionRequirement.ForMinimumVersion(new FirmwareVersion(new Version(7, 56, 0)), false);

    /// <summary>
    /// These fields stay null until CreatePlugin assigns them, and they share one lifetime per
    /// plugin instance.
    /// </summary>
    private IPlanterActuatorHost? _actuatorHost;
    private ActuatorModuleHost<IActuatorModule>? _actuatorModuleHost;
    private ActuatorModuleProvider? _actuatorModuleProvider;
    private CommandProcessorHost? _commandProcessorHost;
    private CommandProcessorProvider? _commandProcessorProvider;
    private IVCGCommandRegistry? _commandRegistry;
    private ConeDevice? _cone;
    private ConeController? _coneController;
    private ConeControllerCanPortHandler? _coneControllerCanPortHandler;
    private ConeFirmwareDevice? _coneFirmwareDevice;
    private ConeHarvestService? _coneHarvestService;
    private ConeHarvestSetup? _coneHarvestSetup;
    private ConeDiagnosticsProvider? _diagnosticsProvider;
    private VCGFirmwareInstaller? _firmwareInstaller;
    private HostHeartbeatCommand? _hostHeartbeatCommand;
    private ConeMapProvider? _mapProvider;
    private ConeSettingsProvider? _settingsProvider;

    /// <summary>
    /// Places the plugin in the reserved grain gage device subgroup through a single "subgroup"
    /// entry.
    /// </summary>
    public virtual ImmutableDictionary<string, object> ConfigurationData => ImmutableDictionary.CreateRange(
        new[] { new KeyValuePair<string, object>("subgroup", ReservedPluginSubGroups.GrainGageDevice), });

    public Task<IEnableable> CreatePlugin(PluginConfiguration configuration, IServiceProvider serviceProvider)
    {
        // Once a device exists, no services are resolved and nothing is rebuilt; the cached cone
        // is returned as is.
        if (_cone is not null)
        {
            return Task.FromResult((IEnableable)_cone);
        }

        var loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
        var logger = loggerFactory.CreateLogger<ConePluginCreator>();
        try
        {
            // The inner try adds a user notification for missing-file failures, and the outer
            // catch logs and resets state for every failure, including those rethrown from the
            // inner catch.
            try
            {
                var pluginAccessor = serviceProvider.GetRequiredService<IPluginAccessor>();
                var filePickerService = serviceProvider.GetRequiredService<IFilePickerService>();
                var navigatorManager = serviceProvider.GetRequiredService<INavigatorManager>();
                var timerProvider = serviceProvider.GetRequiredService<ITimerProvider>();
                var asyncDispatcher = serviceProvider.GetRequiredService<IAsyncDispatcher>();
                var namedSerialPortProvider = serviceProvider.GetRequiredService<INamedSerialPortProvider>();
                var projectManager = serviceProvider.GetRequiredService<IMapProjectManager>();
                var navigator = serviceProvider.GetRequiredService<INavigator>();
                var viewFactory = serviceProvider.GetRequiredService<IViewFactory>();
                var highResTimerProvider = serviceProvider.GetRequiredService<IPreciseTimerProvider>();
                var scriptingService = serviceProvider.GetRequiredService<IScriptingService>();
                var viewNavigation = serviceProvider.GetRequiredService<IViewNavigation>();
                var applicationSettingsProvider = serviceProvider.GetRequiredService<IApplicationSettingsProvider>();
                var viewLocator = serviceProvider.GetRequiredService<IViewModelLocator>();
                var combineObservationManager = serviceProvider.GetRequiredService<ICombineObservationManager>();
                var appDispatcher = serviceProvider.GetRequiredService<IAsyncDispatcher>();

                // The registry is created first because the firmware device is built on it, and
                // most later objects take the firmware device.
                _commandRegistry = new VCGCommandRegistry();
                _coneFirmwareDevice = new ConeFirmwareDevice(_commandRegistry, loggerFactory);

                // The controller does not exist yet at this point; it is attached to the cone
                // afterwards through Initialize.
                _cone = new ConeDevice(configuration, _coneFirmwareDevice, scriptingService.CreateScriptRunner(),
                    loggerFactory);

                _mapProvider = new ConeMapProvider(projectManager);
                _coneController = new ConeController(_cone, _mapProvider, navigator, viewNavigation,
                    highResTimerProvider, viewLocator, loggerFactory);

                _hostHeartbeatCommand = new HostHeartbeatCommand(_coneFirmwareDevice, loggerFactory);
                var emulatorProvider = new ConeHardwareEmulatorProvider(configuration.ConfigurationRoot,
                    timerProvider, loggerFactory);
                // Receives both the emulator provider and the named serial ports; the command
                // processor host created next takes this provider.
                var canPortProvider = new CanPortProvider(_coneFirmwareDevice, emulatorProvider,
                    namedSerialPortProvider, loggerFactory);

                _commandProcessorProvider = new CommandProcessorProvider(_coneFirmwareDevice, timerProvider,
                    loggerFactory);
                _actuatorModuleProvider = new ActuatorModuleProvider(_coneFirmwareDevice, loggerFactory);
                _commandProcessorHost = new CommandProcessorHost(_commandProcessorProvider, canPortProvider,
                    _coneFirmwareDevice, loggerFactory.CreateLogger<CommandProcessorHost>());
                _firmwareInstaller =
                    new VCGFirmwareInstaller(_coneFirmwareDevice, namedSerialPortProvider, _firmwareVersionRequirement,
                        loggerFactory);
                _actuatorModuleHost = new ActuatorModuleHost<IActuatorModule>(_commandProcessorHost,
                    loggerFactory.CreateLogger<ActuatorModuleHost<IActuatorModule>>(), _firmwareInstaller,
                    _actuatorModuleProvider);
                // This call sets halt-on-limit-switch-timeout behavior on the module host before
                // Initialize passes the host to the firmware device.
                _actuatorModuleHost.ConfigureHaltOnLimitSwitchTimeout(true, false);

                _actuatorHost = new PlanterActuatorHost(_coneFirmwareDevice, loggerFactory);

                _coneControllerCanPortHandler = new ConeControllerCanPortHandler(_coneController, _commandProcessorHost);
                // Both Initialize calls come after every host and the installer have been created,
                // because each call is passed objects built above.
                _cone.Initialize(_coneController);
                _coneFirmwareDevice.Initialize(_actuatorModuleHost, _actuatorHost, _commandProcessorHost,
                    _firmwareInstaller, _hostHeartbeatCommand);
                _coneFirmwareDevice.AddFirmwareSearchPath(Path.Combine(configuration.PluginRoot, RelativeFirmwarePath));

                _settingsProvider = new ConeSettingsProvider(_cone, pluginAccessor, filePickerService,
                    applicationSettingsProvider, viewNavigation, viewFactory, viewLocator, appDispatcher, loggerFactory);
                _diagnosticsProvider = new ConeDiagnosticsProvider(_cone, navigatorManager, viewFactory,
                    viewLocator, asyncDispatcher, loggerFactory);

                // These four providers are built last and are exactly what RegisterServices
                // exposes.
                _coneHarvestSetup =
                    new ConeHarvestSetup(_cone, loggerFactory.CreateLogger<ConeHarvestSetup>());
                _coneHarvestService =
                    new ConeHarvestService(_coneController, _cone, combineObservationManager);
            }
            catch (FileNotFoundException ex)
            {
                // The GNSS toast depends only on the exception message text containing "GIS" or
                // "GNSS"; other missing files are rethrown without a notification.
                if (ex.Message.Contains("GIS") || ex.Message.Contains("GNSS"))
                {
                    ToastNotificationPost.SendError(
                        Properties.Resources.Cone_plugin_requires_GNSS_attachment_to_be_installed_,
                        Properties.Resources.Cone_Plugin_Failed_to_Load);
                }

                // A bare throw keeps the original stack trace and passes the exception on to the
                // outer catch, which logs it.
                throw;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex);
            // Clearing _cone makes the next CreatePlugin attempt a full rebuild instead of
            // returning a partly built device. Other fields assigned before the failure keep their
            // values until that rebuild overwrites them.
            _cone = null;
            throw;
        }

        return Task.FromResult((IEnableable)_cone);
    }

    /// <summary>
    /// Clears the providers, disposes the CAN handler, and awaits the cone's asynchronous disposal.
    /// Because _cone ends up null, a later CreatePlugin builds a new graph.
    /// </summary>
    public async Task DestroyPlugin()
    {
        _settingsProvider = null;
        _diagnosticsProvider = null;
        _coneHarvestSetup = null;

        _coneControllerCanPortHandler?.Dispose();
        _coneControllerCanPortHandler = null;

        if (_cone is not null)
        {
            await _cone.DisposeAsync();
            _cone = null;
        }
    }

    public void ConfigureServices(PluginConfiguration pluginConfiguration, IServiceCollection serviceCollection)
    {
        // Registers the cone's view registerer with the plugin's service collection.
        serviceCollection.AddViewRegisterer<DorneBex.CodeGen.HMConeViewRegisterer>();
    }

    public void RegisterServices(IPluginServiceRegistrar serviceRegistrar)
    {
        // The null-forgiving casts assume CreatePlugin has already succeeded; called before that,
        // or after DestroyPlugin, null values are registered.
        serviceRegistrar.RegisterService((IDiagnosticsProvider)_diagnosticsProvider!);
        serviceRegistrar.RegisterService((ISettingPanelProvider)_settingsProvider!);
        serviceRegistrar.RegisterService((IHarvestService)_coneHarvestService!);
        serviceRegistrar.RegisterService((IHarvestSetup)_coneHarvestSetup!);
    }
}
