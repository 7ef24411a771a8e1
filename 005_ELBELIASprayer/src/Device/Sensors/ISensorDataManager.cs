/*
 * Tracks boom positions and turns sensor data into data plots. Plots are invalidated against
 * offset positions, the navigator's plot and direction, and the list of plots already started, and
 * recording of new plots can be paused. Debounce state can be reset, and callers can await pending
 * data saves. The provider builds a manager from the pressure property, the boom sensor list, the
 * active boom count, the map provider and the plot dimensions.
 */
using System.Collections.Immutable;
using ELBELIA.Alta;
using ELBELIA.Gnss.Plugin;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Sprayer.Maps;
using DorneBex.Core;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Sprayer.Device.Sensors;

public interface ISensorDataManager : IAsyncDisposable
{
    ImmutableList<BoomPosition> BoomPositions { get; }
    /// <summary>
    /// offsetPositions may be null, unlike the other arguments.
    /// </summary>
    Task InvalidateDataPlots(IOffsetPositions? offsetPositions, PlotPosition navigatorPlot, NavigationDirection navigateDirection, bool pauseRecordingNewPlots, IList<(PlotPosition Position, NavigationDirection Direction)> startedPlots);
    void ResetDebounce();
    /// <summary>
    /// The token defaults to none, so the wait cannot be cancelled unless a token is passed.
    /// </summary>
    Task AwaitDataSave(CancellationToken token = default);
}

public interface ISensorDataManagerProvider
{
    SensorDataManager CreateSensorDataManager(IDeviceProperty pressureProperty, IReadOnlyList<IBoomSensorData> boomSensorDataList, int activeBoomCount, ISprayerMapProvider mapProvider, PlotDimension plotDimensions, ITemplateContext templateContext, ILoggerFactory loggerFactory);
}
