using System.Collections.Immutable;
using ELBELIA.Alta;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.HSeriesGG;
using ELBELIA.Devices.Plugin.H2.Generic.Attachment;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG;
using ELBELIA.Plugins;
using DorneBex.Common;
using DorneBex.Core;
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using DorneBex.Mvvm;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using DorneBex.Wpf.Converters;
using DorneBex.Wpf.Views;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices.Plugin.H2.Generic.PlotCollector;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.HSeriesGG.Calibration;

namespace ELBELIA.Devices.Plugin.H2.Generic.Attachment
{
    /// <summary>
    ///     Creator used to instantiate the <see cref="H2GenericAttachmentDevice"/>.
    /// </summary>
    public partial class H2GenericAttachmentDeviceCreator : IPluginCreator
    {
        private bool _appendedGGName;

        /// <summary>
        ///     The instance of the device.
        /// </summary>
        private H2GenericAttachmentDevice? _device;
        private bool _invalidating;
        private ILogger? _logger;

        /// <summary>
        ///     The diagnostics provider.
        /// </summary>
        public GenericDiagnosticsProvider? DiagnosticsProvider { get; private set; }

        /// <summary>
        ///     The harvest services.
        /// </summary>
        public IHarvestService? HarvestServices { get; private set; }

        /// <summary>
        ///     The settings provider.
        /// </summary>
        public H2GenericSettingsProvider? SettingsProvider { get; private set; }

        /// <summary>
        ///     Create the plugin that is associated with the configuration.
        /// </summary>
        /// <param name="configuration"> The configuration for creating the plugin. </param>
        /// <param name="serviceProvider"> The service provider. </param>
        /// <returns> Returns the plugin that is associated with the configuration. </returns>
        public Task<IEnableable?> CreatePlugin( PluginConfiguration configuration, IServiceProvider serviceProvider )
        {
            // Creation happens at most once per creator instance; a repeat call returns the
            // existing device and ignores the new configuration and service provider until
            // DestroyPlugin clears it.
            if( _device is not null )
            {
                return Task.FromResult< IEnableable? >( _device );
            }

            // All services are resolved before the device is built, so a missing registration
            // throws here and leaves _device null, letting a later call retry.
            var loggerFactory = serviceProvider.GetRequiredService< ILoggerFactory >();
            _logger = loggerFactory.CreateLogger< H2GenericAttachmentDeviceCreator >();

            var viewFactory = serviceProvider.GetRequiredService< IViewFactory >();
            var viewModelLocator = serviceProvider.GetRequiredService< IViewModelLocator >();
            var applicationSettingsProvider = serviceProvider.GetRequiredService< IApplicationSettingsProvider >();
            var runner = serviceProvider.GetRequiredService< IScriptingService >().CreateScriptRunner();
            var namedSerialPortProvider = serviceProvider.GetRequiredService< INamedSerialPortProvider >();
            var timerProvider = serviceProvider.GetRequiredService< ITimerProvider >();
            var templateContext = serviceProvider.GetRequiredService< ITemplateContext >();

            // Create the device instance
            _device = new H2GenericAttachmentDevice( configuration, configuration.PluginRoot, namedSerialPortProvider, timerProvider, runner, templateContext, loggerFactory )
                      {
                          // Create a diagnostic logger
                          DiagnosticLogger = new DiagnosticLogger( "H2Generic-Diagnostics.csv" ),
                      };

            // These handlers are detached in DestroyPlugin; any handler added here needs a
            // matching removal there, or the creator stays reachable from a disposed device.
            _device.Enabled += OnDeviceEnabled;
            _device.Disabled += OnDeviceDisabled;
            _device.SettingsSaved += OnSettingsSaved;

            // Setup the settings provider
            SettingsProvider = new H2GenericSettingsProvider( _device, serviceProvider, configuration, loggerFactory );

            // Setup the diagnostics provider
            DiagnosticsProvider = new GenericDiagnosticsProvider( _device, applicationSettingsProvider, viewFactory, viewModelLocator, loggerFactory, null );

            // Setup the harvest service
            HarvestServices = new H2GenericHarvestServices( _device, serviceProvider, configuration, loggerFactory.CreateLogger< H2GenericHarvestServices >() );

            // The providers below are built only on this path, so RegisterServices must run after
            // the first CreatePlugin or it registers nulls.
            return Task.FromResult< IEnableable? >( _device );
        }

        /// <summary>
        ///     Destroy the plugin that was created by a plugin creator.
        /// </summary>
        public Task DestroyPlugin()
        {
            // Have we already created the device?
            if( _device is null )
            {
                return Task.CompletedTask;
            }

            // The diagnostics provider is dropped without disposal, while the settings provider is
            // disposed; the harvest service is left in place and keeps its device reference.
            DiagnosticsProvider = null;
            SettingsProvider?.Dispose();
            // Unsubscribe before disposing so no event raised during disposal reaches the creator.
            _device.Enabled -= OnDeviceEnabled;
            _device.SettingsSaved -= OnSettingsSaved;
            _device.Disabled -= OnDeviceDisabled;
            _device.Dispose();
            _device = null;
            return Task.CompletedTask;
        }

        /// <summary>
        ///     Registers a service that can be resolved on application-wide basis.
        /// </summary>
        /// <param name="serviceRegistrar">The plugin service registrar.</param>
        public void RegisterServices( IPluginServiceRegistrar serviceRegistrar )
        {
            // The null-forgiving casts assume CreatePlugin already ran; called earlier, null
            // values are passed to the registrar.
            serviceRegistrar.RegisterService( (IDiagnosticsProvider)DiagnosticsProvider! );
            serviceRegistrar.RegisterService( (ISettingPanelProvider)SettingsProvider! );
            serviceRegistrar.RegisterService( HarvestServices );
        }

        /// <summary>
        ///     The additional configuration data for this plugin
        /// </summary>
        public virtual ImmutableDictionary< string, object >? ConfigurationData => new Dictionary< string, object >
                                                                                    {
                                                                                        // Are we a GrainGage device?
                                                                                         { "subgroup", ReservedPluginSubGroups.GrainGageDevice },
                                                                                    }.ToImmutableDictionary();

        /// <summary>
        /// async void is required by the event signature; HandleAsync lets the sender await the
        /// work, so exceptions go through the event args instead of escaping the handler.
        /// </summary>
        private async void OnDeviceDisabled(object? sender, DisabledEventArgs e) => await e.HandleAsync(async () =>
        {
            await InvalidateGrainGageTypeForTitlebar();
        });

        private async void OnDeviceEnabled(object? sender, EnabledEventArgs e) => await e.HandleAsync(async () =>
        {
            await InvalidateGrainGageTypeForTitlebar();
        });

        /// <summary>
        /// Saving settings can change the gauge type, so the title bar is refreshed here as well as
        /// on enable and disable.
        /// </summary>
        private async void OnSettingsSaved(object? sender, AsyncEventArgs e) => await e.HandleAsync(async () =>
        {
            await InvalidateGrainGageTypeForTitlebar();
        });
    }
}
