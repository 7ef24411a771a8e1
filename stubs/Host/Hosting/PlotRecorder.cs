// Stand-in for the host program's harvest recording (ELBELIA.Alta.Hosting): when a plot collector completes a plot, the
// plot the navigator is at is recorded into the active map: for the collector and each attachment attached to it,
// each data source's trait (from the trait provider, named by the plugins' CustomizeTrait handlers) with its plot value.
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage;
using ELBELIA.Devices;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Hosting
{
    public sealed class PlotRecorder
    {
        private readonly INavigator _navigator;
        private readonly IMapProjectManager _maps;
        private readonly ITraitProvider _traits;
        private readonly ILogger _logger;

        public PlotRecorder(INavigator navigator, IMapProjectManager maps, ITraitProvider traits, ILogger<PlotRecorder> logger)
        {
            _navigator = navigator;
            _maps = maps;
            _traits = traits;
            _logger = logger;
        }

        /// <summary>A plot was recorded: the keys of the values saved to it.</summary>
        public event EventHandler<IReadOnlyList<TraitDataKey>>? PlotRecorded;

        /// <summary>The plot the navigator has the observer (from 1) on; null when there is no active map or no plot.</summary>
        public PlotPosition? PlotOf(int observer) =>
            _maps.MapAccess.IsLoaded ? _navigator.CurrentCollectorPiece?.Collectors.ElementAtOrDefault(observer - 1) : null;

        /// <summary>Saves the plot values of the collector and its attachments to the plot.</summary>
        public async Task Record(PlotCollector collector, PlotPosition plot, int observer, int completedCycles)
        {
            var key = new PlotKey(plot);
            var data = new List<TraitData>();
            foreach (var device in collector.AttachedDevices.OfType<IDevice>().Prepend(collector))
            {
                foreach (var source in device.DataSources)
                {
                    if (device.GetPlotValue(source, observer, completedCycles, plot.Range, plot.Row) is { } value)
                    {
                        data.Add(TraitData.Create(key, await _traits.GetTraitForDataSource(source).ConfigureAwait(false), source, value.Value));
                    }
                }
            }

            await _maps.MapAccess.Storage.SavePlotData(_logger, key, data).ConfigureAwait(false);
            PlotRecorded?.Invoke(this, data.Select(d => d.Key).ToList());
        }
    }
}
