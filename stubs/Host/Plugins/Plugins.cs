// Stand-in for the host program's plugin hosting (ELBELIA.Plugins, ELBELIA.Plugins.Hosting, ELBELIA.Alta.Plugins):
// manifests, per-plugin configuration paths, the creator contracts a plugin implements, Plugin<T> that loads a
// creator into a service container of its own, the registry of loaded plugins and the accessors over their devices.
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Plugins
{
    public enum PluginType
    {
        Basic,
        Device
    }

    public enum PluginFileType
    {
        Dll
    }

    /// <summary>What a plugin says about itself.</summary>
    public class PluginManifest
    {
        public Guid PluginId { get; set; }
        public string PluginName { get; set; }
        public string DisplayName { get; set; }
        public string PluginVersion { get; set; }
        public string? PluginInformationalVersion { get; set; }
        public PluginType PluginType { get; set; }
        public PluginFileType PluginFileType { get; set; }
        public string RelativeInstallPath { get; set; }
        public string PluginImageRelativePath { get; set; }
        public string PluginToken { get; set; }
        public string DeveloperKey { get; set; }
    }
}

namespace ELBELIA.Alta.Plugins
{
    using ELBELIA.Plugins;

    /// <summary>The configuration one plugin is loaded with: its manifest and its folders.</summary>
    public class PluginConfiguration
    {
        public PluginConfiguration(PluginManifest manifest) => Manifest = manifest;

        public PluginManifest Manifest { get; }

        /// <summary>The plugin's install folder (defaults shipped with it, e.g. its Settings folder).</summary>
        public string PluginRoot { get; private set; }

        public string ManifestRoot { get; private set; }

        /// <summary>The plugin's own folder for configuration it writes.</summary>
        public string ConfigurationRoot { get; private set; }

        /// <summary>The folders holding the plugin's shipped resources, its install folder first.</summary>
        public IEnumerable<string> ResourceRoots =>
            new[] { PluginRoot, ManifestRoot }.Where(root => !string.IsNullOrEmpty(root));

        public void SetPaths(string pluginsRoot, string manifestRoot, string configurationRoot)
        {
            var folder = string.IsNullOrEmpty(Manifest.PluginName) ? "Plugin" : Manifest.PluginName;
            PluginRoot = Path.Combine(pluginsRoot, string.IsNullOrEmpty(Manifest.RelativeInstallPath) ? folder : Manifest.RelativeInstallPath);
            ManifestRoot = manifestRoot;
            ConfigurationRoot = Path.Combine(configurationRoot, folder);
            Directory.CreateDirectory(ConfigurationRoot);
        }
    }

    public static class ReservedPluginSubGroups
    {
        public const string Gnss = "GNSS";
        public const string GrainGageDevice = "GrainGageDevice";
    }

    /// <summary>Adds a plugin's services to the plugin's service collection before its container is built.</summary>
    public interface IPluginServiceConfigurer
    {
        void ConfigureServices(PluginConfiguration pluginConfiguration, IServiceCollection serviceCollection);
    }

    /// <summary>Takes the services a plugin offers the host.</summary>
    public interface IPluginServiceRegistrar
    {
        void RegisterService<T>(T service) where T : class;
    }

    public interface IPluginCreator
    {
        ImmutableDictionary<string, object> ConfigurationData { get; }

        Task<IEnableable> CreatePlugin(PluginConfiguration configuration, IServiceProvider serviceProvider);

        void RegisterServices(IPluginServiceRegistrar serviceRegistrar);

        Task DestroyPlugin();
    }

    /// <summary>The plot collectors among the loaded plugins.</summary>
    public interface IPlotCollectorPlugins
    {
        IPlotCollector? ActivePlotCollectorInterface { get; }

        /// <summary>Raised before a plot collector is enabled; a handler throws to refuse it.</summary>
        event EventHandler<EnabledEventArgs>? DeviceEnabled;
    }

    public interface IPluginCollections
    {
        IPlotCollectorPlugins PlotCollectors { get; }

        /// <summary>The main-menu button providers the plugins registered.</summary>
        IReadOnlyList<IMainMenuButtonProvider> MainMenuButtonServices { get; }

        /// <summary>The settings panels the plugins registered, by plugin.</summary>
        PluginServices<ELBELIA.Alta.Setup.ISettingPanelProvider> SettingsProviderServices { get; }
    }

    /// <summary>The devices of the loaded plugins.</summary>
    public interface IPluginAccessor
    {
        IReadOnlyCollection<IDevice> AllDeviceInterfaces { get; }

        IReadOnlyCollection<IDevice> AllEnabledDeviceInterfaces { get; }

        IPluginCollections Plugins { get; }
    }

    /// <summary>The devices of type <typeparamref name="T" /> among the loaded plugins.</summary>
    public interface IDevicePluginProviderFacade<out T> where T : IDevice
    {
        IEnumerable<T> EnabledInterfaces { get; }
    }
}

namespace ELBELIA.Plugins.Hosting
{
    using ELBELIA.Plugins;

    /// <summary>Where the host keeps plugins, manifests and configuration.</summary>
    public class PluginHostConfiguration
    {
        public PluginHostConfiguration(string pluginsRoot, string manifestRoot, string configurationRoot)
        {
            PluginsRoot = pluginsRoot;
            ManifestRoot = manifestRoot;
            ConfigurationRoot = configurationRoot;
        }

        public string PluginsRoot { get; }
        public string ManifestRoot { get; }
        public string ConfigurationRoot { get; }

        public PluginConfiguration BuildPluginConfiguration(PluginManifest manifest) => new(manifest);
    }

    public interface IPluginRegistry
    {
        IReadOnlyList<IPlugin> Plugins { get; }

        void RegisterPlugin(IPlugin plugin);

        void UnregisterPlugin(IPlugin plugin);
    }

    /// <summary>A loaded plugin.</summary>
    public interface IPlugin
    {
        PluginConfiguration Configuration { get; }

        IPluginCreator Creator { get; }

        IEnableable? Instance { get; }

        IServiceProvider? Services { get; }

        /// <summary>The services the plugin registered, by the type it registered them as.</summary>
        IReadOnlyList<(Type ServiceType, object Service)> RegisteredServices { get; }

        Task Load();

        Task Unload();
    }

    /// <summary>
    /// Loads one plugin as the host does: a service collection holding the host's services (the host's
    /// singletons shared, not copied) and the plugin's configuration, the creator's ConfigureServices into it, the
    /// container built, CreatePlugin, then RegisterServices.
    /// </summary>
    public class Plugin<T> : IPlugin, IPluginServiceRegistrar where T : class, IEnableable
    {
        private readonly IServiceProvider _hostServices;
        private readonly ILogger _logger;
        private readonly List<(Type, object)> _registered = new();
        private ServiceProvider? _provider;

        public Plugin(PluginConfiguration configuration, IServiceProvider serviceProvider, IPluginCreator creator, ILogger logger)
        {
            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _hostServices = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            Creator = creator ?? throw new ArgumentNullException(nameof(creator));
            _logger = logger;
        }

        public PluginConfiguration Configuration { get; }

        public IPluginCreator Creator { get; }

        public T? Instance { get; private set; }

        IEnableable? IPlugin.Instance => Instance;

        public IServiceProvider? Services => _provider;

        public IReadOnlyList<(Type ServiceType, object Service)> RegisteredServices
        {
            get
            {
                lock (_registered)
                {
                    return _registered.ToList();
                }
            }
        }

        public async Task Load()
        {
            _logger?.LogInformation("Loading plugin {Plugin}", Configuration.Manifest?.PluginName ?? Creator.GetType().Name);

            IServiceCollection services = new ServiceCollection();
            var hostCollection = _hostServices.GetService<HostServiceCollection>();
            if (hostCollection != null)
            {
                foreach (var descriptor in hostCollection.Services)
                {
                    if (descriptor.ServiceType == typeof(PluginConfiguration) || descriptor.IsKeyedService)
                    {
                        continue;
                    }

                    // Host singletons stay the host's: the plugin's container hands out the host's instance (as an
                    // instance, so disposing the plugin's container leaves it alone).
                    if (descriptor.Lifetime == ServiceLifetime.Singleton && !descriptor.ServiceType.IsGenericTypeDefinition)
                    {
                        services.Add(ServiceDescriptor.Singleton(descriptor.ServiceType, _hostServices.GetRequiredService(descriptor.ServiceType)));
                    }
                    else
                    {
                        services.Add(descriptor);
                    }
                }
            }

            services.AddSingleton(Configuration);

            if (Creator is IPluginServiceConfigurer configurer)
            {
                configurer.ConfigureServices(Configuration, services);
            }

            // As the host does for the VCG devices: the emulator provider a plugin registers (its own interface over
            // IEmulatorProvider<its emulator>) also serves as the framework's IEmulatorProvider<Emulator>.
            var emulatorProviderType = typeof(ELBELIA.Devices.VCG.Emulator.IEmulatorProvider<ELBELIA.Devices.VCG.Emulator.Emulator>);
            if (services.All(d => d.ServiceType != emulatorProviderType) &&
                services.FirstOrDefault(d => !d.IsKeyedService && emulatorProviderType.IsAssignableFrom(d.ServiceType)) is { } emulatorProvider)
            {
                services.AddSingleton(emulatorProviderType, sp => sp.GetRequiredService(emulatorProvider.ServiceType));
            }

            _provider = services.BuildServiceProvider();

            var instance = await Creator.CreatePlugin(Configuration, _provider).ConfigureAwait(false);
            Instance = instance as T ?? throw new InvalidOperationException(
                $"{Creator.GetType().Name} created {instance?.GetType().Name ?? "nothing"}, not a {typeof(T).Name}.");

            Creator.RegisterServices(this);
            _logger?.LogInformation("Loaded plugin {Plugin}: {Instance}", Configuration.Manifest?.PluginName ?? Creator.GetType().Name,
                Instance.GetType().Name);
        }

        public void RegisterService<TService>(TService service) where TService : class
        {
            lock (_registered)
            {
                _registered.Add((typeof(TService), service));
            }

            _logger?.LogDebug("Plugin {Plugin} registered {Service} as {Type}", Creator.GetType().Name,
                service?.GetType().Name ?? "null", typeof(TService).Name);
        }

        public async Task Unload()
        {
            if (Instance is IDevice device && device.IsEnabled)
            {
                await device.Disable(true).ConfigureAwait(false);
            }

            await Creator.DestroyPlugin().ConfigureAwait(false);
            lock (_registered)
            {
                _registered.Clear();
            }

            Instance = null;
            if (_provider != null)
            {
                await _provider.DisposeAsync().ConfigureAwait(false);
                _provider = null;
            }
        }
    }

    /// <summary>The host's service collection, kept so each plugin's container can be given the host's services.</summary>
    public sealed class HostServiceCollection
    {
        public HostServiceCollection(IServiceCollection services) => Services = services;

        public IServiceCollection Services { get; }
    }

    /// <summary>The loaded plugins, and the device accessors over them.</summary>
    public class PluginRegistry : IPluginRegistry, IPluginAccessor, IPluginCollections, IPlotCollectorPlugins,
        IDevicePluginProviderFacade<IDevice>
    {
        private readonly List<IPlugin> _plugins = new();
        private readonly ILogger _logger;

        public PluginRegistry(ILogger<PluginRegistry> logger) => _logger = logger;

        public IReadOnlyList<IPlugin> Plugins
        {
            get
            {
                lock (_plugins)
                {
                    return _plugins.ToList();
                }
            }
        }

        public void RegisterPlugin(IPlugin plugin)
        {
            lock (_plugins)
            {
                _plugins.Add(plugin);
            }

            _logger.LogInformation("Registered plugin {Plugin}", plugin.Configuration.Manifest?.PluginName ?? plugin.Creator.GetType().Name);
        }

        public void UnregisterPlugin(IPlugin plugin)
        {
            lock (_plugins)
            {
                _plugins.Remove(plugin);
            }
        }

        public IReadOnlyCollection<IDevice> AllDeviceInterfaces =>
            Plugins.Select(p => p.Instance).OfType<IDevice>().Distinct().ToList();

        public IReadOnlyCollection<IDevice> AllEnabledDeviceInterfaces =>
            AllDeviceInterfaces.Where(d => d.IsEnabled).ToList();

        IPluginCollections IPluginAccessor.Plugins => this;

        public IPlotCollectorPlugins PlotCollectors => this;

        public IReadOnlyList<IMainMenuButtonProvider> MainMenuButtonServices =>
            Plugins.SelectMany(p => p.RegisteredServices).Where(s => s.ServiceType == typeof(IMainMenuButtonProvider))
                .Select(s => s.Service).OfType<IMainMenuButtonProvider>().ToList();

        public PluginServices<ELBELIA.Alta.Setup.ISettingPanelProvider> SettingsProviderServices => PluginServices<ELBELIA.Alta.Setup.ISettingPanelProvider>.Of(Plugins);

        public IPlotCollector? ActivePlotCollectorInterface =>
            AllDeviceInterfaces.OfType<IPlotCollector>().FirstOrDefault(d => d.IsEnabled);

        public event EventHandler<EnabledEventArgs>? DeviceEnabled;

        /// <summary>Tells the listeners a plot collector is about to be enabled; a listener throws to refuse it.</summary>
        public void RaisePlotCollectorEnabling(IPlotCollector collector) =>
            DeviceEnabled?.Invoke(collector, new EnabledEventArgs(collector));

        public IEnumerable<IDevice> EnabledInterfaces => AllEnabledDeviceInterfaces;
    }
}
