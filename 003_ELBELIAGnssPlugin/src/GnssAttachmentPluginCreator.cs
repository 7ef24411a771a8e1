/*
 * Builds and tears down the GNSS attachment plugin and registers the services it offers to the
 * host. CreatePlugin must run first. It loads the stand-alone GNSS plugin, resolves the
 * GnssAttachment from the service provider, and builds the settings, map, harvest, diagnostics,
 * quad screen, main menu and harvest setup providers, keeping each in a field. RegisterServices
 * then publishes those same field instances under their interfaces, and DestroyPlugin disposes and
 * clears them. Trait icons and colors are registered for each data source and its dependencies,
 * and an IconRequested handler styles matching traits while the attachment exists.
 */
using ELBELIA.Alta;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Storage;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Plugins;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;

namespace ELBELIA.Gnss.Plugin
{
    public class GnssAttachmentPluginCreator : IPluginCreator, IPluginServiceConfigurer
    {
        /// <summary>
        /// These fields stay null until CreatePlugin runs and are filled only once per instance;
        /// DestroyPlugin clears most of them.
        /// </summary>
        private GnssAttachment _attachment;
        private GnssAttachmentSettingsProvider _settingsProvider;
        private GnssMapStorageObserver _mapObserver;
        private GnssAttachmentHarvestServices _harvestServices;
        private GnssAttachmentMapServices _mapServices;
        private GnssAttachmentDiagnostics _diagnostics;
        private GnssAttachmentQuadScreenProvider _quadScreenProvider;
        private FieldLayoutMainMenuButtonProvider _fieldLayoutMainMenuProvider;
        private HarvestABLineCaptureSetupProvider _harvestAbLineSetupProvider;
        private ITemplateContext _templateContext;

        public async Task<IEnableable> CreatePlugin(PluginConfiguration configuration, IServiceProvider serviceProvider)
        {
            var loggerFactory = serviceProvider.GetService<ILoggerFactory>();
            ILogger<GnssAttachmentPluginCreator> logger = loggerFactory.CreateLogger<GnssAttachmentPluginCreator>();
            var viewFactory = serviceProvider.GetService<IViewFactory>();
            var viewModelLocator = serviceProvider.GetService<IViewModelLocator>();
            var mapProjectManager = serviceProvider.GetRequiredService<IMapProjectManager>();
            var fieldObserver = serviceProvider.GetRequiredService<IFieldObserver>();


            // A second call returns the attachment built earlier and logs a warning instead of
            // loading the plugin twice. The services above are still resolved first, so a missing
            // required service throws even then.
            if (_attachment != null)
            {
                logger.LogWarning("GNSS attachment plugin was created previously");
                return _attachment;
            }

            await GnssPluginCreator.LoadGnssStandAlonePlugin(configuration, serviceProvider, loggerFactory);
            // The attachment is given a DiagnosticLogger named for the GNSS-Diagnostics.csv file
            // before any provider is built around it.
            _attachment = serviceProvider.GetService<GnssAttachment>();
            _attachment.DiagnosticLogger = new DiagnosticLogger("GNSS-Diagnostics.csv");
            _settingsProvider = new GnssAttachmentSettingsProvider(
                _attachment,
                serviceProvider.GetRequiredService<IApplicationSettingsProvider>(),
                serviceProvider.GetRequiredService<IViewFactory>(),
                serviceProvider.GetRequiredService<IViewModelLocator>(),
                loggerFactory);
            // This map manager and mapProjectManager above come from the same service type; the
            // map observer, diagnostics and main menu provider use this one, and the map services
            // use the other.
            var mapManager = serviceProvider.GetService<IMapProjectManager>();
            _mapObserver = new GnssMapStorageObserver(mapManager, _attachment, loggerFactory.CreateLogger<GnssMapStorageObserver>());
            _harvestServices = new GnssAttachmentHarvestServices(_attachment);
            _mapServices = new GnssAttachmentMapServices(mapProjectManager, fieldObserver, loggerFactory);
            _diagnostics = new GnssAttachmentDiagnostics(_attachment, mapManager, viewFactory, viewModelLocator, loggerFactory);
            _quadScreenProvider = serviceProvider.GetService<GnssAttachmentQuadScreenProvider>();
            _harvestAbLineSetupProvider = new HarvestABLineCaptureSetupProvider();

            _templateContext = serviceProvider.GetService<ITemplateContext>();
            // Each data source name and each of its dependency names gets the check icon and the
            // current trait brush color; a name that appears more than once is registered once per
            // occurrence.
            foreach (var dataSource in _attachment.DataSources)
            {
                _templateContext.RegisterTraitIcon(dataSource.Name, AppIcon.Check);
                _templateContext.RegisterTraitColor(dataSource.Name, MirusMaterialTheme.CurrentTraitsBrush.Color);
                foreach (var dependency in dataSource.Dependencies)
                {
                    _templateContext.RegisterTraitIcon(dependency.Name, AppIcon.Check);
                    _templateContext.RegisterTraitColor(dependency.Name, MirusMaterialTheme.CurrentTraitsBrush.Color);
                }
            }

            // Subscribed after the registrations; DestroyPlugin removes this handler.
            _templateContext.IconRequested += WhenTraitIconRequested;

            _fieldLayoutMainMenuProvider =
                new FieldLayoutMainMenuButtonProvider(
                    mapManager,
                    serviceProvider.GetRequiredService<IDevicePluginProviderFacade<IDevice>>(),
                    loggerFactory,
                    false);
            // The same attachment object is returned here and registered later under
            // ICollectionAware and IKeyHandler.
            return _attachment;
        }

        public Task DestroyPlugin()
        {
            // Each component is disposed and its field set to null, so a repeated call skips what
            // was already released and a later CreatePlugin builds everything anew.
            if (_attachment != null)
            {
                _attachment.Dispose();
                _attachment = null;
            }

            if (_settingsProvider != null)
            {
                _settingsProvider.Dispose();
                _settingsProvider = null;
            }

            if (_mapObserver != null)
            {
                _mapObserver.Dispose();
                _mapObserver = null;
            }

            if (_harvestServices != null)
            {
                _harvestServices.Dispose();
                _harvestServices = null;
            }

            if (_mapServices != null)
            {
                _mapServices.Dispose();
                _mapServices = null;
            }

            if(_quadScreenProvider != null)
            {
                _quadScreenProvider.Dispose(); 
                _quadScreenProvider = null;
            }

            // The diagnostics provider is only dropped; detaching the handler stops icon requests
            // from reaching this instance.
            _diagnostics = null;
            if(_templateContext != null)
            {
                _templateContext.IconRequested -= WhenTraitIconRequested;
            }

            return Task.CompletedTask;
        }

        public void RegisterServices(IPluginServiceRegistrar serviceRegistrar)
        {
            // Registers the instances built in CreatePlugin, so it has to run after it. The map
            // services object is registered under two interfaces, as is the attachment.
            serviceRegistrar.RegisterService<ICollectionAware>(_attachment);
            serviceRegistrar.RegisterService<IDiagnosticsProvider>(_diagnostics);
            serviceRegistrar.RegisterService<ISettingPanelProvider>(_settingsProvider);
            serviceRegistrar.RegisterService<IHarvestService>(_harvestServices);
            serviceRegistrar.RegisterService<IMapButtonProvider>(_mapServices);
            serviceRegistrar.RegisterService<IMapManagementService>(_mapServices);
            serviceRegistrar.RegisterService<IKeyHandler>(_attachment);
            serviceRegistrar.RegisterService<IQuadViewProvider>(_quadScreenProvider);
            serviceRegistrar.RegisterService<IMainMenuButtonProvider>(_fieldLayoutMainMenuProvider);
            serviceRegistrar.RegisterService<IHarvestSetup>(_harvestAbLineSetupProvider);
        }

        /// <summary>
        /// A new dictionary is built on every read, with the single subgroup entry set to the
        /// reserved GNSS subgroup; derived creators may override it.
        /// </summary>
        public virtual ImmutableDictionary<string, object> ConfigurationData
            => ImmutableDictionary.CreateRange(new[]
            {
                KeyValuePair.Create("subgroup", (object) ReservedPluginSubGroups.Gnss)
            });

        public void ConfigureServices(PluginConfiguration pluginConfiguration, IServiceCollection serviceCollection)
        {
            // Composes the dependency registrations of the two libraries, binds the NTRIP socket
            // provider as the singleton ISocketProvider, and adds the generated view registerer.
            DorlaRiaPluginCompositionRoot.Compose(serviceCollection);
            GARRINIX.GarriNixCompositionRoot.Compose(serviceCollection);
            serviceCollection.AddSingleton<SELVEREN.Common.Core.IO.ISocketProvider, GARRINIX.Ntrip.SocketProvider>();

            serviceCollection.AddViewRegisterer<DorneBex.CodeGen.DorlaRiaPluginViewRegisterer>();
        }

        private void WhenTraitIconRequested(object sender, CreateIconEventArgs e)
        {
            // After DestroyPlugin clears the attachment, and for events another handler already
            // marked handled, the request is left untouched.
            if (_attachment is not { })
            {
                return;
            }

            if (e.Handled)
            {
                return;
            }

            foreach (var dataSource in _attachment.DataSources)
            {
                // The match is by substring: a trait name containing a data source name takes the
                // teal coordinate icon and ends the search.
                if (e.TraitName.Contains(dataSource.Name))
                {
                    e.Icon = ButtonIcons.CoordinateView;
                    e.Brush = System.Windows.Media.Brushes.Teal;
                    e.Handled = true;
                    return;
                }

                // A trait containing any dependency name gets the same icon and brush and is
                // marked handled.
                if (dataSource.Dependencies.Any(dependency => e.TraitName.Contains(dependency.Name)))
                {
                    e.Icon = ButtonIcons.CoordinateView;
                    e.Brush = System.Windows.Media.Brushes.Teal;
                    e.Handled = true;
                }
            }
        }
    }
}
