/*
 * Copies plot length, alley length and plot width from the newly active map into the GNSS plugin's
 * manager. It subscribes to the map change event on construction and unsubscribes on Dispose.
 * Nothing happens when no map is loaded or the plugin is disabled. If a value fails validation,
 * the error is logged and the user is notified instead of the exception being thrown.
 */
using System;
using DorneBex.Mvvm;
using ELBELIA.Alta.Storage;
using System.Threading.Tasks;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta;
using ELBELIA.Alta.Map;
using Microsoft.Extensions.Logging;
using DorneBex.Mvvm.Notification;

namespace ELBELIA.Gnss.Plugin
{
    public class GnssMapStorageObserver : IDisposable
    {
        private readonly IGnssPlugin _plugin;
        private readonly ILogger _logger;
        
        private readonly IMapProjectManager _mapProjectManager;
        public GnssMapStorageObserver(
                IMapProjectManager mapProjectManager,
                IGnssPlugin plugin,
                ILogger<GnssMapStorageObserver> logger)
        {
            _mapProjectManager = mapProjectManager ?? throw new ArgumentNullException(nameof(mapProjectManager));
            _plugin = plugin ?? throw new ArgumentNullException(nameof(plugin));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // The manager holds this observer through the handler until Dispose removes it.
            _mapProjectManager.ActiveMapChanged += WhenActiveMapChanged;
        }

        public void Dispose()
        {
            _mapProjectManager.ActiveMapChanged -= WhenActiveMapChanged;
        }

        /// <summary>
        /// Both checks run before HandleAsync, so a skipped change never registers work with the
        /// event args.
        /// </summary>
        private async void WhenActiveMapChanged(object sender, AsyncEventArgs e)
        {
            if (!_mapProjectManager.MapAccess.IsLoaded)
                return;

            if (!_plugin.IsEnabled)
                return;

            await e.HandleAsync(async () =>
            {
                // When no map info is returned, the plugin keeps its current dimensions.
                var info = await _mapProjectManager.MapAccess.CachedStorage.GetMapInfo();
                if (info != null)
                {
                    _logger.LogInformation("Updating GNSS Attachment with new map info for map {Map}", info.Name);
                    try
                    {
                        // Set one after another, so a validation failure leaves earlier values
                        // applied. For example, if AlleyLength is rejected, PlotLength is already
                        // updated and PlotWidth keeps its old value.
                        _plugin.Manager.PlotLength = info.PlotLength;
                        _plugin.Manager.AlleyLength = info.AlleyLength;
                        _plugin.Manager.PlotWidth = info.PlotWidth;
                    }
                    catch (ELBELIA.Devices.DeviceProperties.PropertyValueValidationException ex)
                    {
                        // All three map values are logged, whichever one was rejected.
                        _logger.LogError(ex, "Failed to set plot dimensions to PlotLength: {PlotLength}, AlleyLength: {AlleyLength}, PlotWidth: {PlotWidth}",
                            info.PlotLength, info.AlleyLength, info.PlotWidth);
                        UserNotificationPost.SendError(Properties.Resources.Map_has_invalid_plot_dimensions,
                            Properties.Resources.Failed_to_load_map_info);
                    }
                }
            }).ConfigureAwait(false);
        }
    }
}
