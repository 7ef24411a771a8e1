/*
 * Defines a distance-based tripper. It exposes a start position, the trip, next-trip and interval
 * distances, and a concurrent map of raw trip positions keyed by integer. It turns a data source,
 * observer, cycle count, range and row into cycle or plot values. SetupForCollect is asynchronous,
 * while Start and ClearActiveTripInterval are synchronous.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using GARRINIX.Positioning;

namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// Abstract away logic for calculating trips by distance
    /// </summary>
    public interface IDistanceTripper
    {
        bool AutoStart { get; set; }

        ICycleButtonStateMachine CycleButton { get; set; }

        GnssPosition FlushCyclePositionAfterCountdownStarts { get; set; }

        /// <summary>
        /// Enables/Disables trip of type distance
        /// </summary>
        bool IsDistanceTripEnabled { get; set; }

        ConcurrentDictionary<int, GnssPosition> RawTripPositions { get; }

        double NextTripDistance { get; }

        GnssPosition StartPosition { get; }

        double TripDistance { get; }

        double TripIntervalDistance { get; }

        void ClearActiveTripInterval();

        /// <summary>
        /// Takes the current cycle, whereas GetPlotValue takes the count of completed cycles.
        /// </summary>
        CycleValue GetCycleValue(IDataSourceProperty dataSource, int observer, int currentCycle, int range, int row);

        PlotValue GetPlotValue(IDataSourceProperty dataSource, int observer, int completedCycles, int range, int row);

        Task SetupForCollect();

        void Start();
    }
}
