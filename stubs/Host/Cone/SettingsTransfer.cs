// Stand-in for the host program's pieces a settings screen uses to push settings into a device (ELBELIA.Devices: the
// device change request that stops the devices while a screen writes settings and restores them afterwards, the
// device's status and errors; ELBELIA.Alta.Plugins: the settings panels the plugins registered, by plugin; the
// progress popup of the host's screen navigation).
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices
{
    /// <summary>The state of a device change request: waiting for the devices to stop, or holding them stopped.</summary>
    public enum DeviceChangeRequest
    {
        Pending,
        Active
    }

    public abstract partial class Device
    {
        private bool _restoreEnabled;
        private Exception? _lastError;

        /// <summary>The change request holding the device, null when there is none.</summary>
        public DeviceChangeRequest? Request { get; private set; }

        /// <summary>What the device is doing, as shown to the user.</summary>
        public string Status => Request is DeviceChangeRequest.Active ? "Stopped for changes"
            : _lastError is not null ? $"Error: {_lastError.Message}"
            : IsEnabled ? "Enabled" : "Disabled";

        /// <summary>
        /// Stops the device for a change (disabled when <paramref name="stopDevices" />, collection off); <paramref name="onStopping" />
        /// is called once the stop has begun. <see cref="RestoreAsync" /> brings it back.
        /// </summary>
        public async Task DeviceChangeRequestAsync(bool stopDevices, Action onStopping)
        {
            Request = DeviceChangeRequest.Pending;
            _restoreEnabled = stopDevices && IsEnabled;
            Logger.LogInformation("{Device} stopping for a change", Name);
            onStopping();
            if (_restoreEnabled)
            {
                await Disable().ConfigureAwait(false);
            }

            Request = DeviceChangeRequest.Active;
        }

        /// <summary>Ends the change request: the device is enabled again if the request stopped it.</summary>
        public async Task RestoreAsync()
        {
            var enable = _restoreEnabled;
            _restoreEnabled = false;
            Request = null;
            if (enable)
            {
                Logger.LogInformation("{Device} restoring after a change", Name);
                await Enable().ConfigureAwait(false);
            }
        }

        /// <summary>Forgets the error the device last reported.</summary>
        public void ClearErrors() => _lastError = null;
    }
}

namespace ELBELIA.Alta.Plugins
{
    /// <summary>A plugin as its services name it.</summary>
    public sealed record PluginIdentity(string Name);

    /// <summary>A service a plugin registered, with the plugin.</summary>
    public sealed record PluginService<T>(PluginIdentity Plugin, T ServiceInterface);

    /// <summary>The services of one kind the loaded plugins registered.</summary>
    public sealed class PluginServices<T>
    {
        public PluginServices(IReadOnlyList<PluginService<T>> allServices) => AllServices = allServices;

        public IReadOnlyList<PluginService<T>> AllServices { get; }

        public static PluginServices<T> Of(IEnumerable<ELBELIA.Plugins.Hosting.IPlugin> plugins) => new(plugins
            .SelectMany(p => p.RegisteredServices.Where(s => s.ServiceType == typeof(T) && s.Service is T)
                .Select(s => new PluginService<T>(new PluginIdentity(p.Configuration.Manifest.PluginName), (T)s.Service)))
            .ToList());
    }
}

namespace ELBELIA.Alta.Setup
{
    public static class ProgressPopupExtensions
    {
        /// <summary>Shows a cancellable progress popup for <paramref name="external" /> (the device being changed) with its status.</summary>
        public static Task<ProgressMessage> ShowProgressPopup(this IViewNavigation navigation, string? status, object? request = null, object? external = null) =>
            Task.FromResult(new ProgressMessage(external, status, isCancelable: true));
    }
}
