// Stands in for the host's map-storage extensions (ELBELIA.Alta.Gnss) that take or return the plugin's own
// PlotDimension and StackedPlotsConfiguration: the host stand-in cannot see those types, so these live with them.
// The other GNSS storage extensions (AB lines, captured points, driven tracks, rows per plot) are the host stand-in's.
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Gnss.Plugin;
using Newtonsoft.Json;

namespace ELBELIA.Alta.Gnss
{
    public static class GeoMapStoragePlotExtensions
    {
        public const string StackedPlotsConfigurationKey = "StackedPlotsConfiguration";

        /// <summary>
        /// The map's plot dimensions in metres, from its map info (plot length in m, plot width in
        /// cm, alley length in mm) and its rows per plot. A map without a positive plot width and
        /// length gives the default (all zero) value.
        /// </summary>
        public static async Task<PlotDimension> GetPlotDimensions(this IMapStorage storage)
        {
            var info = await storage.GetMapInfo().ConfigureAwait(false);
            if (info == null || info.PlotWidth <= 0 || info.PlotLength <= 0)
            {
                return default;
            }

            var rowsPerPlot = await storage.HasSetting(GeoMapStorageExtensions.RowsPerPlotKey).ConfigureAwait(false)
                ? await storage.GetRowsPerPlot().ConfigureAwait(false)
                : ReservedGnssSettings.DefaultRowsPerPlot;

            return new PlotDimension(rowsPerPlot, info.PlotWidth / 100, info.PlotLength, info.AlleyLength / 1000);
        }

        /// <summary>
        /// Stores the AB lines together with the plot dimensions they were laid out with: the
        /// dimensions go into the map info (in its units) and the rows per plot setting.
        /// </summary>
        public static async Task SaveABLines(this IMapStorage storage, IEnumerable<FieldABLine> lines, PlotDimension plotDimensions)
        {
            await storage.SaveABLines(lines).ConfigureAwait(false);
            await storage.SaveRowsPerPlot(plotDimensions.RowsPerPlot).ConfigureAwait(false);

            var info = await storage.GetMapInfo().ConfigureAwait(false);
            if (info != null)
            {
                info.PlotWidth = plotDimensions.Width * 100;
                info.PlotLength = plotDimensions.Length;
                info.AlleyLength = plotDimensions.AlleyLength * 1000;
                await storage.UpdateMapInfo(info).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The map's stacked-plot layout; without one stored, a layout without stacks.
        /// </summary>
        public static Task<StackedPlotsConfiguration> GetStackedPlotsConfiguration(this IMapStorage storage) =>
            storage.GetSetting(StackedPlotsConfigurationKey, JsonConvert.DeserializeObject<StackedPlotsConfiguration>);

        /// <summary>
        /// Stores the map's stacked-plot layout; null removes it.
        /// </summary>
        public static Task SetStackedPlotsConfiguration(this IMapStorage storage, StackedPlotsConfiguration? configuration) =>
            configuration == null
                ? storage.DeleteSetting(StackedPlotsConfigurationKey)
                : storage.SetSetting(StackedPlotsConfigurationKey, JsonConvert.SerializeObject(configuration.Value));
    }
}
