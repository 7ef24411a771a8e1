// Stand-in for the host program's plugin loading (ELBELIA.Alta.Hosting): builds the host's services (the host
// singletons the plugins resolve, logging to the console), loads plugin creators as the host does (each into a
// container of its own: ConfigureServices, CreatePlugin, RegisterServices), keeps what each plugin registers,
// enables the devices, records the plots the plot collectors complete, runs the cycles they and the cycle button ask
// for, and destroys the plugins. Used by the start and by the tests.
using System.IO;
using DorneBex.Core.Timers;
using DorneBex.Mvvm;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using ELBELIA.Plugins;
using ELBELIA.Plugins.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Hosting
{
    /// <summary>
    /// The host side of the plugins. Folders (under <see cref="RootDirectory" />): Plugins (each plugin's
    /// install folder, defaults such as Plugins/&lt;name&gt;/Settings), Manifests, Configuration (each plugin's
    /// configuration folder, the application settings file) and Maps (map projects).
    /// </summary>
    public sealed class PluginHost : IAsyncDisposable
    {
        private readonly ILogger _logger;
        private readonly ServiceProvider _provider;
        private readonly ThreadDispatcher _dispatcher;
        private readonly List<IPlugin> _loadedByHost = new();
        private readonly bool _ownsLoggerFactory;
        private bool _disposed;

        /// <param name="rootDirectory">Where plugins, configuration and maps are kept.</param>
        /// <param name="loggerFactory">The log; by default the console at <paramref name="minimumLevel" />.</param>
        /// <param name="configureServices">Adds or replaces host services before the container is built.</param>
        public PluginHost(string rootDirectory, ILoggerFactory? loggerFactory = null, LogLevel minimumLevel = LogLevel.Information,
            Action<IServiceCollection>? configureServices = null)
        {
            RootDirectory = Path.GetFullPath(rootDirectory);
            Directory.CreateDirectory(RootDirectory);
            _ownsLoggerFactory = loggerFactory == null;
            LoggerFactory = loggerFactory ?? Microsoft.Extensions.Logging.LoggerFactory.Create(builder => builder
                .SetMinimumLevel(minimumLevel)
                .AddSimpleConsole(options =>
                {
                    options.SingleLine = true;
                    options.TimestampFormat = "HH:mm:ss.fff ";
                }));
            _logger = LoggerFactory.CreateLogger<PluginHost>();

            Configuration = new PluginHostConfiguration(
                Path.Combine(RootDirectory, "Plugins"),
                Path.Combine(RootDirectory, "Manifests"),
                Path.Combine(RootDirectory, "Configuration"));
            Directory.CreateDirectory(Configuration.PluginsRoot);
            Directory.CreateDirectory(Configuration.ConfigurationRoot);
            MirusPaths.Current = new MirusPaths(Path.Combine(RootDirectory, "ApplicationData"));

            Registry = new PluginRegistry(LoggerFactory.CreateLogger<PluginRegistry>());
            Maps = new MapProjectManager(Path.Combine(RootDirectory, "Maps"), LoggerFactory);
            Navigator = new Navigator(Maps);
            Templates = new TemplateContext();
            Identifiers = new IdentifierContext();
            CycleButton = new CycleButtonStateMachine(LoggerFactory.CreateLogger<CycleButtonStateMachine>());
            HarvestScreens = new HarvestScreenManager(LoggerFactory.CreateLogger<HarvestScreenManager>());
            ApplicationSettings = new ApplicationSettingsManager(Path.Combine(Configuration.ConfigurationRoot, "ApplicationSettings.json"));
            ViewFactory = new ViewFactory();
            _dispatcher = new ThreadDispatcher("Host dispatcher");

            var services = new ServiceCollection();
            services.AddSingleton(new HostServiceCollection(services));
            services.AddSingleton(LoggerFactory);
            services.AddSingleton(typeof(ILogger<>), typeof(Logger<>));
            services.AddSingleton(Configuration);
            services.AddSingleton(Registry);
            services.AddSingleton<IPluginRegistry>(Registry);
            services.AddSingleton<IPluginAccessor>(Registry);
            services.AddSingleton<IDevicePluginProviderFacade<IDevice>>(Registry);
            services.AddSingleton<IMapProjectManager>(Maps);
            services.AddSingleton(Maps.MapAccess);
            services.AddSingleton<INavigator>(Navigator);
            services.AddSingleton<INavigatorManager>(NavigatorManager);
            var traits = new TraitProvider(Templates);
            Recorder = new PlotRecorder(Navigator, Maps, traits, LoggerFactory.CreateLogger<PlotRecorder>());
            services.AddSingleton<ITraitProvider>(traits);
            services.AddSingleton<ELBELIA.Alta.Logging.IBackupLogManager>(_ => new ELBELIA.Alta.Logging.BackupLogManager(Path.Combine(MirusPaths.Current.ApplicationDataRoot.Path, "BackupLog.txt")));
            services.AddSingleton<ITemplateContext>(Templates);
            services.AddSingleton<IIdentifierContext>(Identifiers);
            services.AddSingleton<ICycleButtonStateMachine>(CycleButton);
            services.AddSingleton<IHarvestScreenManager>(HarvestScreens);
            services.AddSingleton<IApplicationSettingsManager>(ApplicationSettings);
            services.AddSingleton<IApplicationSettingsProvider>(ApplicationSettings);
            services.AddSingleton<ISettings>(ApplicationSettings);
            services.AddTransient(typeof(Lazy<>), typeof(LazyService<>));
            services.AddSingleton<ELBELIA.Devices.Scripting.IScriptingService, ELBELIA.Devices.Scripting.ScriptingService>();
            // The named ports the H-Series devices open their CAN adapters on (the stand-in gauges' buses), and the
            // host's screen navigation (the headless one, made below).
            services.AddSingleton<DorneBex.Core.IO.Ports.INamedSerialPortProvider, DorneBex.Core.IO.Ports.NamedSerialPortProvider>();
            services.AddSingleton<IViewNavigation>(_ => Screens!);
            // The settings screens' file picker (answers FilePicker.NextPath) and the harvest screen's observation popups.
            services.AddSingleton<ELBELIA.Alta.IFilePickerService>(FilePicker);
            services.AddSingleton<ICombineObservationManager>(CombineObservations);
            services.AddSingleton<IPreciseTimerProvider, PreciseTimerProvider>();
            services.AddSingleton<ITimerProvider, TimerProvider>();
            services.AddSingleton<IAsyncDispatcher>(_dispatcher);
            services.AddSingleton<IViewFactory>(ViewFactory);
            // Transient, so that in a plugin's container it builds view models from that container.
            services.AddTransient<IViewModelLocator>(sp => new ViewModelLocator(sp));
            services.AddSingleton<JS.Common.IO.Ports.ISerialPortProvider>(sp =>
                (JS.Common.IO.Ports.ISerialPortProvider)ActivatorUtilities.CreateInstance(sp, typeof(GARRINIX.Devices.SerialPortProvider)));
            configureServices?.Invoke(services);

            _provider = services.BuildServiceProvider();
            Screens = new HeadlessViewNavigation(new PluginViewModelLocator(this), LoggerFactory.CreateLogger<HeadlessViewNavigation>());
            ScreenNavigation.Current = Screens;
            _logger.LogInformation("Host started in {Root}", RootDirectory);
        }

        public string RootDirectory { get; }

        public ILoggerFactory LoggerFactory { get; }

        public IServiceProvider Services => _provider;

        public PluginHostConfiguration Configuration { get; }

        public PluginRegistry Registry { get; }

        public MapProjectManager Maps { get; }

        public Navigator Navigator { get; }

        /// <summary>Whether a navigator is driving the plots (set ActiveNavigator when a harvest starts and stops).</summary>
        public NavigatorManager NavigatorManager { get; } = new();

        public TemplateContext Templates { get; }

        /// <summary>Records each plot that an enabled plot collector completes into the active map.</summary>
        public PlotRecorder Recorder { get; }

        public IdentifierContext Identifiers { get; }

        public CycleButtonStateMachine CycleButton { get; }

        public HarvestScreenManager HarvestScreens { get; }

        public ApplicationSettingsManager ApplicationSettings { get; }

        public ViewFactory ViewFactory { get; }

        /// <summary>The file the settings screens' file picker answers with (set NextPath).</summary>
        public ELBELIA.Alta.FilePickerService FilePicker { get; } = new();

        /// <summary>The harvest screen's observation popups (the traits observed by hand before and after a plot).</summary>
        public CombineObservationManager CombineObservations { get; } = new();

        /// <summary>The screens the plugins show (no views); answer them from <see cref="HeadlessViewNavigation.ScreenShown" />.</summary>
        public HeadlessViewNavigation Screens { get; }

        /// <summary>Every loaded plugin, those a plugin loaded itself included.</summary>
        public IReadOnlyList<IPlugin> Plugins => Registry.Plugins;

        /// <summary>The devices of the loaded plugins.</summary>
        public IReadOnlyList<IDevice> Devices => Registry.AllDeviceInterfaces.ToList();

        /// <summary>Loads a plugin creator with a public parameterless constructor.</summary>
        public Task<Plugin<IDevice>> LoadPlugin<TCreator>(PluginManifest? manifest = null) where TCreator : IPluginCreator, new() =>
            LoadPlugin(new TCreator(), manifest);

        /// <summary>
        /// Loads a plugin as the host does and registers it. Without a manifest the creator's type names the
        /// plugin (its configuration folder is Configuration/&lt;name&gt;).
        /// </summary>
        public async Task<Plugin<IDevice>> LoadPlugin(IPluginCreator creator, PluginManifest? manifest = null)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            manifest ??= new PluginManifest
            {
                PluginName = creator.GetType().Name.Replace("PluginCreator", string.Empty).Replace("Creator", string.Empty),
                DisplayName = creator.GetType().Name,
                PluginId = Guid.NewGuid(),
                PluginVersion = creator.GetType().Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
                PluginType = PluginType.Device,
                PluginFileType = PluginFileType.Dll,
            };

            var configuration = Configuration.BuildPluginConfiguration(manifest);
            configuration.SetPaths(Configuration.PluginsRoot, Configuration.ManifestRoot, Configuration.ConfigurationRoot);
            var plugin = new Plugin<IDevice>(configuration, _provider, creator, LoggerFactory.CreateLogger<Plugin<IDevice>>());
            await plugin.Load().ConfigureAwait(false);
            Registry.RegisterPlugin(plugin);
            lock (_loadedByHost)
            {
                _loadedByHost.Add(plugin);
            }

            return plugin;
        }

        /// <summary>
        /// Enables a device as the host does; with <paramref name="useEmulator" /> (and a device that supports
        /// emulation) the device is enabled on its emulator. A device that refuses is reported in the log. The plots a
        /// plot collector (not an attachment) completes are recorded (<see cref="Recorder" />); its cycle requests, and
        /// the cycle button's clicks once harvest has started (Start no longer shown) while its collection is on, run its
        /// manual cycle.
        /// </summary>
        public async Task<bool> EnableDevice(IDevice device, bool useEmulator = false)
        {
            device.EnableEmulator = useEmulator && device.SupportsEmulation;
            if (device is PlotCollector collector and not IPlotCollectorAttachment && collector.Recorder == null)
            {
                collector.Recorder = Recorder;
                collector.CycleRequested += (_, _) => ManualCycle(collector);
                CycleButton.OnCycleButtonClicked += (_, _) =>
                {
                    if (!CycleButton.IsStartVisible && collector.CollectionEnabled)
                    {
                        ManualCycle(collector);
                    }
                };
            }

            try
            {
                var enabled = await device.Enable().ConfigureAwait(false);
                _logger.LogInformation("{Device} {State}", device.DisplayName, enabled ? "enabled" : "not enabled (no connection yet)");
                return enabled;
            }
            catch (Exception e) when (e is DeviceEnableException or InvalidOperationException)
            {
                _logger.LogWarning("{Device} could not be enabled: {Reason}", device.DisplayName, e.Message);
                return false;
            }
        }

        private void ManualCycle(PlotCollector collector) => _ = Task.Run(async () =>
        {
            try
            {
                await collector.ManualCycle().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "The manual cycle of {Device} failed", collector.DisplayName);
            }
        });

        /// <summary>Every service the plugins registered as <typeparamref name="T" />.</summary>
        public IReadOnlyList<T> GetServices<T>() where T : class =>
            Plugins.SelectMany(p => p.RegisteredServices)
                .Where(s => s.ServiceType == typeof(T))
                .Select(s => s.Service)
                .OfType<T>()
                .ToList();

        /// <summary>The service one plugin registered as <typeparamref name="T" />.</summary>
        public T? GetService<T>(IPlugin plugin) where T : class =>
            plugin.RegisteredServices.Where(s => s.ServiceType == typeof(T)).Select(s => s.Service).OfType<T>().FirstOrDefault();

        /// <summary>The plugin whose creator is of type <typeparamref name="TCreator" />.</summary>
        public IPlugin? FindPlugin<TCreator>() => Plugins.FirstOrDefault(p => p.Creator is TCreator);

        /// <summary>Creates a map project of the given size and makes it the active map.</summary>
        public async Task<MapProjectIdentifier> CreateAndActivateMap(string name, int ranges, int rows, double plotLengthMeters = 6.096,
            double plotWidthCentimeters = 152.4, double alleyLengthMillimeters = 457.2)
        {
            var info = new MapInfo(name, new MapSize(ranges, rows), new PlotPosition(1, 1))
            {
                PlotLength = plotLengthMeters,
                PlotWidth = plotWidthCentimeters,
                AlleyLength = alleyLengthMillimeters,
            };
            var created = await Maps.CreateNewMap(new CreateMapRequest(info) { ProjectId = name }).ConfigureAwait(false);
            await Maps.ActivateMap(created.ProjectIdentifier, ELBELIA.Alta.Storage.System.SubMapIdentifier.None).ConfigureAwait(false);
            return created.ProjectIdentifier;
        }

        /// <summary>Disables the devices and destroys the plugins, the last loaded first.</summary>
        public async Task UnloadAll()
        {
            foreach (var device in Devices.Where(d => d.IsEnabled).ToList())
            {
                try
                {
                    await device.Disable(true).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "Disabling {Device} failed", device.DisplayName);
                }
            }

            foreach (var plugin in Plugins.Reverse())
            {
                try
                {
                    await plugin.Unload().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "Unloading {Plugin} failed", plugin.Creator.GetType().Name);
                }

                Registry.UnregisterPlugin(plugin);
            }

            lock (_loadedByHost)
            {
                _loadedByHost.Clear();
            }
        }

        /// <summary>Builds a screen's view model from the container of the plugin that defines it (else the host's).</summary>
        private sealed class PluginViewModelLocator : IViewModelLocator
        {
            private readonly PluginHost _host;

            public PluginViewModelLocator(PluginHost host) => _host = host;

            public T GetViewModel<T>(ViewContext? context = null) where T : class => (T)GetViewModel(typeof(T), context);

            public object GetViewModel(Type viewModelType, ViewContext? context = null)
            {
                var services = _host.Plugins.LastOrDefault(p => p.Services != null && p.Creator.GetType().Assembly == viewModelType.Assembly)
                    ?.Services ?? _host.Services;
                return ActivatorUtilities.GetServiceOrCreateInstance(services, viewModelType);
            }
        }

        public async ValueTask DisposeAsync()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            await UnloadAll().ConfigureAwait(false);
            if (ReferenceEquals(ScreenNavigation.Current, Screens))
            {
                ScreenNavigation.Current = null;
            }

            await _provider.DisposeAsync().ConfigureAwait(false);
            _dispatcher.Dispose();
            _logger.LogInformation("Host stopped");
            if (_ownsLoggerFactory)
            {
                LoggerFactory.Dispose();
            }
        }
    }
}
