/*
 * Tracks which plot each boom is over and gathers pressure and per-boom application and flow rate
 * readings into per-plot cycle records, then averages them and queues finished plots for saving.
 * InvalidateDataPlots takes the latest offset positions, debounces each boom's plot, marks which
 * booms skip their plot, and then rolls the active and next plot records forward, tying off each
 * plot it leaves. The pressure and boom sensor event handlers write readings into the active or
 * next record, and every path that touches this shared state holds the same semaphore. Finished
 * plots travel through an unbounded data channel whose consumer, SaveData, writes each one to the
 * map and to the backup log in parallel. DisposeAsync unsubscribes, ties off any open plots and
 * then waits up to five seconds for pending saves.
 */
using System.Collections.Immutable;

using ELBELIA.Gnss.Plugin;
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Sprayer.Maps;
using ELBELIA.Sprayer.Properties;

using DorneBex.Core;
using DorneBex.Mvvm.Notification;

using Microsoft.Extensions.Logging;

namespace ELBELIA.Sprayer.Device.Sensors;

public sealed class SensorDataManager : ISensorDataManager, IAsyncDisposable
{
    /// <summary>
    /// Value captured for the sensor cycle property in the plot-level summary, while each per-cycle
    /// record carries its numeric cycle number under the same property.
    /// </summary>
    private const string PlotTotalCycleSymbol = "T";
    /// <summary>
    /// Pressure readings are filed in each PlotCycleData under this module number, and
    /// TieOffPlotData reads them back from it separately from the boom modules.
    /// </summary>
    private const int PressureModuleNumber = 1;

    private readonly IReadOnlyList<IBoomSensorData> _boomSensorDataList;
    private readonly ILogger<SensorDataManager> _logger;
    /// <summary>
    /// Single-entry semaphore guarding boom positions, the plot cycle records and _disposed;
    /// InvalidateDataPlots and DisposeAsync take it asynchronously, the event handlers
    /// synchronously.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Caps the boom number passed to the offset queries: with four boom entries and an active
    /// count of 2, indexes 0..3 map to booms 1, 2, 2, 2.
    /// </summary>
    private readonly int _activeBoomCount;
    private readonly ValueDataChannel<MapData> _mapDataChannel;
    private readonly ISprayerMapProvider _mapProvider;
    private readonly PlotDimension _plotDimensions;
    private readonly IDeviceProperty _pressureProperty;
    private readonly IDeviceProperty _sensorCycleProperty;
    private readonly ITemplateContext _templateContext;
    /// <summary>
    /// Plot currently being recorded; null when the booms are over no recorded plot.
    /// </summary>
    private PlotCycleData? _activePlotCycleData;
    /// <summary>
    /// One entry per boom sensor data item, indexed by BoomNumber - 1; entries are swapped through
    /// ImmutableInterlocked so BoomPositions always returns a whole list.
    /// </summary>
    private ImmutableList<BoomPosition> _boomPositions;
    private bool _disposed;
    /// <summary>
    /// Plots whose booms were marked to skip on the last pass; a boom entering a plot listed here
    /// skips it again.
    /// </summary>
    private List<PlotPosition?> _skippedPlots;
    /// <summary>
    /// Plot the booms are entering while the active plot is still open; only set while an active
    /// plot exists.
    /// </summary>
    private PlotCycleData? _nextPlotCycleData;

    public SensorDataManager(
        IDeviceProperty pressureProperty,
        IReadOnlyList<IBoomSensorData> boomSensorDataList,
        int activeBoomCount,
        ISprayerMapProvider mapProvider,
        PlotDimension plotDimensions,
        ITemplateContext templateContext,
        ILogger<SensorDataManager> logger)
    {
        _pressureProperty = pressureProperty;
        _boomSensorDataList = boomSensorDataList;
        _activeBoomCount = activeBoomCount;
        _mapProvider = mapProvider;
        _plotDimensions = plotDimensions;
        _templateContext = templateContext;
        _logger = logger;
        // Used only to tag cycle numbers and the plot total symbol; WhenCustomizeTrait marks its
        // trait as repetitive.
        _sensorCycleProperty = new DeviceProperty(
            "SensorCycle",
            Resources.Sensor_Cycle,
            validatorOfValue: new StringPropertyValueValidator(null, Convert.ToString),
            valueFormatter: new TextValueFormatter());

        MapData.Reset();
        // SaveData is the consumer for every item written to this channel.
        _mapDataChannel =
            DataChannel.CreateUnbounded<MapData>(SaveData);
        _skippedPlots = [];

        // Every boom starts outside any plot, with no previous plot, no direction and no skip
        // flag.
        _boomPositions = ImmutableList.ToImmutableList(
            Enumerable.Repeat(new BoomPosition(null, null, null, false), _boomSensorDataList.Count));

        // These subscriptions are removed again in DisposeAsync.
        _pressureProperty.ValueReceived += WhenPressureValueReceived;
        _boomSensorDataList.ForEach(data =>
        {
            data.ValuesReceived += WhenBoomSensorValuesReceived;
        });

        _templateContext.CustomizeTrait += WhenCustomizeTrait;
    }

    public PlotCycleData? ActivePlotCycleData => _activePlotCycleData;

    public PlotCycleData? NextPlotCycleData => _nextPlotCycleData;

    public async ValueTask DisposeAsync()
    {
        // Holding the lock keeps disposal from interleaving with plot invalidation or a sensor
        // event; a second call sees _disposed and returns without waiting on saves again.
        using (await _lock.WaitAsyncAsDisposable().ConfigureAwait(false))
        {
            if (_disposed)
            {
                return;
            }

            // Passing two nulls ties off the active and next plots so their data is queued before
            // the handlers are detached.
            InvalidatePressureDataPlots(null, null);

            _pressureProperty.ValueReceived -= WhenPressureValueReceived;
            _boomSensorDataList.ForEach(data =>
            {
                data.ValuesReceived -= WhenBoomSensorValuesReceived;
            });

            _templateContext.CustomizeTrait -= WhenCustomizeTrait;

            _disposed = true;
        }

        // The wait runs outside the lock; on timeout or any other failure the error is logged and
        // disposal still goes on to the channel.
        try
        {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(5));
            await AwaitDataSave(cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Timed out while waiting for sensor data to save");
        }

        await _mapDataChannel.DisposeAsync().ConfigureAwait(false);
    }

    public async Task AwaitDataSave(CancellationToken token = default)
    {
        // SaveData saves only PlotMapData, so this marker is not written to the map; it sits in
        // the channel behind any plot data already queued.
        FakeMapData fakeData = new();
        _mapDataChannel.TryWrite(fakeData);
        await fakeData.WaitForSave(token).ConfigureAwait(false);
    }

    public async Task InvalidateDataPlots(
        IOffsetPositions offsetPositions,
        PlotPosition navigatorPlot,
        NavigationDirection navigateDirection,
        bool pauseRecordingNewPlots,
        IList<(PlotPosition Position, NavigationDirection Direction)>? startedPlots)
    {
        using (await _lock.WaitAsyncAsDisposable().ConfigureAwait(false))
        {
            if (_disposed)
            {
                return;
            }

            // Boom sensors get the current average speed before debouncing, so readings that
            // arrive afterwards are converted with it.
            ConfigureFlowRateToApplicationRateConversion(offsetPositions.AverageSpeed.MetersPerSecond);

            await InvalidateBoomSensorDataPlots(offsetPositions, navigatorPlot, navigateDirection, pauseRecordingNewPlots, startedPlots).ConfigureAwait(false);

            // Recomputed from the fresh positions and read by the next pass of
            // InvalidateBoomSensorDataPlots.
            _skippedPlots = BoomPositions
                .Where(boomPosition => boomPosition.SkipCurrentPlot)
                .Select(boomPosition => boomPosition.CurrentPlot)
                .ToList();

            // last is the plot of the highest-index boom that is in a non-skipped plot, first the
            // plot of the lowest-index non-skipped boom. With booms 0 and 1 over B and boom 2 over
            // A, A becomes the active plot and B the next.
            PlotPosition? last = BoomPositions
                .LastOrDefault(boomPosition => boomPosition.CurrentPlot is not null && !boomPosition.SkipCurrentPlot)
                ?.CurrentPlot;
            PlotPosition? first = BoomPositions
                .FirstOrDefault(boomPosition => !boomPosition.SkipCurrentPlot)
                ?.CurrentPlot;
            // Equal plots mean only one plot is under the booms, so there is no next plot to open.
            if (first == last)
            {
                first = null;
            }

            InvalidatePressureDataPlots(last, first);
        }
    }

    /// <summary>
    /// Clears booms that are off any plot, dropping their previous plot and direction, so a later
    /// return to that plot is no longer treated as bouncing.
    /// </summary>
    public void ResetDebounce()
    {
        for (int i = 0; i < BoomPositions.Count; i++)
        {
            if (BoomPositions[i].CurrentPlot is null)
            {
                BoomPosition defaultBoomPosition = new(null, null, null, false);
                ImmutableInterlocked.Update(
                    ref _boomPositions,
                    (list, index) => list.SetItem(index, defaultBoomPosition),
                    i);
            }
        }

        // Booms reset above are not skipped, so they drop out of the skipped list here.
        _skippedPlots = BoomPositions
            .Where(boomPosition => boomPosition.SkipCurrentPlot)
            .Select(boomPosition => boomPosition.CurrentPlot)
            .ToList();
    }

    public ImmutableList<BoomPosition> BoomPositions => _boomPositions;

    private void ConfigureFlowRateToApplicationRateConversion(double driveSpeedMetersPerSecond)
    {
        // Each boom sensor gets the plot width and the drive speed.
        _boomSensorDataList.ForEach(data =>
            data.ConfigureFlowRateToApplicationRateConversion(_plotDimensions.Width, driveSpeedMetersPerSecond));
    }

    private async Task InvalidateBoomSensorDataPlots(
        IOffsetPositions offsetPosition,
        PlotPosition navigatorPlot,
        NavigationDirection navigatorDirection,
        bool pauseRecordingNewPlots,
        IList<(PlotPosition Position, NavigationDirection Direction)>? startedPlots)
    {
        for (int i = 0; i < BoomPositions.Count; i++)
        {
            BoomPosition previousBoomPosition = BoomPositions[i];
            // Booms past the active count reuse the last active boom's range.
            int boomNumber = Math.Min(i + 1, _activeBoomCount);
            int? range = offsetPosition.GetRangeForBoom(boomNumber);
            bool noPlot = range is null;
            bool boomWasInPlot = previousBoomPosition.CurrentPlot is not null;

            if (noPlot && !boomWasInPlot)
            {
                // if there was no plot then, and there is none now, there's nothing to do
                continue;
            }

            if (boomWasInPlot && previousBoomPosition.CurrentPlot!.Range == range)
            {
                // if there was a plot then, and it matches what is captured now, there's
                // nothing to do
                continue;
            }

            if (noPlot)
            {
                // if there isn't a plot now, and there was one before, we know that the
                // boom has left the plot. We need to set the boom position current plot
                // to null, but we maintain the previousPlot in case we need to back track
                range = offsetPosition.GetNextRangeForBoom(boomNumber, previousBoomPosition.NavigationDirection!.Value);
                if (range == previousBoomPosition.CurrentPlot!.Range)
                {
                    // unless we haven't moved at all, in which case, it is just a new shot from the
                    // laser at the same plot. We don't need to worry about it
                    continue;
                }
                
                // The boom keeps the plot it left as PreviousPlot, with CurrentPlot null and its
                // direction unchanged.
                BoomPosition newBoomPosition = new(previousBoomPosition.CurrentPlot, null, previousBoomPosition.NavigationDirection, false);
                ImmutableInterlocked.Update(
                    ref _boomPositions,
                    (list, index) => list.SetItem(index, newBoomPosition),
                    i);
                continue;
            }

            // else - there IS a plot now

            bool directionChanged = navigatorDirection != previousBoomPosition.NavigationDirection
                                    && previousBoomPosition.NavigationDirection.HasValue;

            bool offsetHeadingMatchesDirection = offsetPosition.HeadingMatches(navigatorDirection);

            // A turnaround needs both a direction change and an offset heading that agrees with
            // the new direction; only then may a boom re-enter the plot it just left.
            bool turnedAround = directionChanged & offsetHeadingMatchesDirection;

            if (range == previousBoomPosition.PreviousPlot?.Range
                && !turnedAround)
            {
                // we are bouncing between the plot we are in and the plot we just left
                // just ignore the change for now.
                continue;
            }

            // determine if the new plot being detected matches a plot that we put into the booms queue
            // because it was skipped
            bool boomPlotMatchesStartedPlot = startedPlots?.Any(abortedPlot =>
                abortedPlot.Position.Range == range
                && offsetPosition.HeadingMatches(abortedPlot.Direction)) == true;

            // Plots already open as active or next are never skipped for being paused, so a pause
            // does not cut off a plot that is being recorded.
            bool boomPlotIsAlreadyRecording =
                range == _activePlotCycleData?.PlotPosition?.Range
                   || range == _nextPlotCycleData?.PlotPosition?.Range;

            // the boom sensed a plot. We want to consult the plot map provider to see if the plot has any 
            // treatments assigned. If it doesn't, then we want to throw it away. However, we want to do
            // this after we debounce, so that if a run is retried, we have a chance to catch the plots
            // that enter the boom. that way we don't leave easy plots unsprayed
            PlotPosition boomPlot = new(range!.Value, navigatorPlot.Row);

            // A plot counts as treated only if one of its treatments maps to an id above zero; a
            // null list means untreated.
            IReadOnlyList<string>? treatments = await _mapProvider.GetPlotTreatments(boomPlot).ConfigureAwait(false);
            bool hasTreatments = treatments is not null
                                 && treatments.Any(treatment => _mapProvider.ActiveTreatmentIdMapping[treatment] > 0);

            // Skip when the plot is untreated, was skipped before, or recording is paused and the
            // plot is neither a started plot nor already recording. Example: paused, treated, not
            // started and not open gives skip true.
            bool skipCurrentPlot =
                ((pauseRecordingNewPlots && !boomPlotMatchesStartedPlot && !boomPlotIsAlreadyRecording)
                || !hasTreatments)
                || _skippedPlots.Contains(boomPlot);

            if (!boomWasInPlot)
            {
                BoomPosition newBoomPosition = previousBoomPosition with
                {
                    CurrentPlot = boomPlot,
                    NavigationDirection = navigatorDirection,
                    SkipCurrentPlot = skipCurrentPlot
                };

                // if the boom wasn't in a plot before, then we just set the current plot. There is
                // nothing to track in previous because the boom couldn't have been in a plot then
                ImmutableInterlocked.Update(
                    ref _boomPositions,
                    (list, index) => list.SetItem(index, newBoomPosition),
                    i);
                continue;
            }

            {
                // the boom moved from one plot into another, so the plot it left becomes the
                // previous plot
                BoomPosition newBoomPosition = new(
                    previousBoomPosition.CurrentPlot,
                    boomPlot,
                    navigatorDirection,
                    skipCurrentPlot);

                ImmutableInterlocked.Update(
                    ref _boomPositions,
                    (list, index) => list.SetItem(index, newBoomPosition),
                    i);
            }
        }
    }

    /// <summary>
    /// Rolls the active and next records forward from the plots now under the booms; every record
    /// replaced here is first tied off so its data is queued.
    /// </summary>
    private void InvalidatePressureDataPlots(PlotPosition? activePlot, PlotPosition? nextPlot)
    {
        if (activePlot is null && _activePlotCycleData is null)
        {
            return;
        }

        // The booms have left every recorded plot, so both open plots are finished.
        if (activePlot is null)
        {
            TieOffPlotData(_activePlotCycleData!);
            _activePlotCycleData = null;
            if (_nextPlotCycleData is null)
            {
                return;
            }
            TieOffPlotData(_nextPlotCycleData);
            _nextPlotCycleData = null;
            return;
        }

        // First plot of a run: only the active record is opened, and any next plot waits for a
        // later pass.
        if (_activePlotCycleData is null)
        {
            _activePlotCycleData = new(activePlot);
            _nextPlotCycleData = null;
            return;
        }

        if (activePlot == _activePlotCycleData.PlotPosition
            && nextPlot == _nextPlotCycleData?.PlotPosition)
        {
            // nothing changed, anything else from here would be wrong
            return;
        }

        // it's possible that the new plot will happen before we got events for the last (i.e. we skip a plot)
        // so only set the next plot data if we haven't already seen that plot
        if (activePlot == _activePlotCycleData.PlotPosition && nextPlot is not null && _nextPlotCycleData is null)
        {
            _nextPlotCycleData = new(nextPlot);
            return;
        }

        // The booms have moved fully into the former next plot. Example: active A, next B and
        // activePlot B gives A tied off, B active and next null.
        if (activePlot == _nextPlotCycleData?.PlotPosition)
        {
            TieOffPlotData(_activePlotCycleData);
            _activePlotCycleData = _nextPlotCycleData;
            _nextPlotCycleData = null;
            return;
        }

        // Active unchanged but the next plot changed to something unexpected; the records are left
        // as they are and the user is warned.
        if (activePlot == _activePlotCycleData.PlotPosition)
        {
            ToastNotificationPost.SendError(
                Resources.Applicator_traveled_through_plots_in_an_unexpected_way,
                Resources.Unexpected_Application_Path);
            _logger.LogError($"Active plot stayed the same: {activePlot}, but next plot changed from {_nextPlotCycleData?.PlotPosition} to {nextPlot}");
            return;
        }

        // The booms jumped to a plot that was neither active nor next, so the old plot is closed
        // and a fresh record started.
        TieOffPlotData(_activePlotCycleData);
        _activePlotCycleData = new(activePlot);
        _nextPlotCycleData = null;

        return;
    }

    /// <summary>
    /// Channel consumer; every item is disposed after handling, including markers, and only
    /// PlotMapData is written to the map and backup log, both run concurrently.
    /// </summary>
    private async ValueTask SaveData(MapData mapData, CancellationToken token)
    {
        using (mapData)
        {
            if (mapData is PlotMapData plotMapData)
            {
                await Task.WhenAll(
                    Task.Run(() => _mapProvider.SaveDataToMap(plotMapData), token),
                    Task.Run(() => _mapProvider.SaveDataToBackupLog(plotMapData), token)).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Flattens the values of all modules for one cycle number and appends that number under the
    /// sensor cycle property.
    /// </summary>
    private CycleData BundleCycleData(int cycleNumber, IEnumerable<ModuleCycleData> moduleCycleData)
    {
        ImmutableList<DataSourceCycleValue>.Builder builder = ImmutableList.CreateBuilder<DataSourceCycleValue>();

        foreach (KeyValuePair<IDeviceProperty, double> kvp in moduleCycleData.SelectMany(m => m.Values))
        {
            builder.Add(DataSourceCycleValue.WithoutDependencies(kvp.Key, kvp.Value));
        }

        builder.Add(DataSourceCycleValue.WithoutDependencies(_sensorCycleProperty, cycleNumber));

        return new CycleData(cycleNumber, builder.ToImmutable());
    }

    private void TieOffPlotData(PlotCycleData plotCycleData)
    {
        // Cycles are numbered from 1 to CycleCount; the query is evaluated by ToList when the
        // PlotMapData is queued.
        IEnumerable<CycleData> cycleDataList = Enumerable.Range(1, plotCycleData.CycleCount)
            .Select(c => BundleCycleData(c, plotCycleData.GetCycleData(c)));

        ImmutableList<DataSourcePlotValue>.Builder builder = ImmutableList.CreateBuilder<DataSourcePlotValue>();

        builder.Add(DataSourcePlotValue.WithoutDependencies(_sensorCycleProperty.CaptureValue(PlotTotalCycleSymbol)));

        // pressure captured independently (only in MP)
        ModuleCycleDataMap pressureModuleDataMap;
        // Averages pressure only over cycles that hold a value: readings 2.0 and 3.0 give 2.5, and
        // with no readings no pressure value is added.
        if (plotCycleData.TryGetModuleDataMap(PressureModuleNumber, out pressureModuleDataMap!))
        {
            double pressureTotal = 0;
            int pressureCount = 0;
            foreach (ModuleCycleData module in pressureModuleDataMap.Cycles.Values)
            {
                if (module.Values.TryGetValue(_pressureProperty, out double pressure))
                {
                    pressureTotal += pressure;
                    pressureCount++;
                }
            }

            if (pressureCount > 0)
            {
                builder.Add(DataSourcePlotValue.WithoutDependencies(_pressureProperty.CaptureValue(pressureTotal / pressureCount)));
            }
        }

        // Each boom sensor's application and flow rates are averaged separately over its module's
        // cycles; a sensor whose module has no data is left out.
        foreach (IBoomSensorData bsd in _boomSensorDataList)
        {
            ModuleCycleDataMap moduleDataMap;
            if (!plotCycleData.TryGetModuleDataMap(bsd.ModuleNumber, out moduleDataMap!))
            {
                continue;
            }

            double appRateTotal = 0;
            int appRateCount = 0;
            double flowRateTotal = 0;
            int flowRateCount = 0;
            foreach (ModuleCycleData module in moduleDataMap.Cycles.Values)
            {
                if (module.Values.TryGetValue(bsd.ApplicationRateProperty, out double appRate))
                {
                    appRateTotal += appRate;
                    appRateCount++;
                }

                if (module.Values.TryGetValue(bsd.FlowRateProperty, out double flowRate))
                {
                    flowRateTotal += flowRate;
                    flowRateCount++;
                }
            }

            if (appRateCount > 0)
            {
                builder.Add(DataSourcePlotValue.WithoutDependencies(bsd.ApplicationRateProperty.CaptureValue(appRateTotal / appRateCount)));
            }

            if (flowRateCount > 0)
            {
                builder.Add(DataSourcePlotValue.WithoutDependencies(bsd.FlowRateProperty.CaptureValue(flowRateTotal / flowRateCount)));
            }
        }

        // Plot-level averages go into PlotData, and the per-cycle records travel alongside in the
        // same PlotMapData.
        PlotData plotData = new(null, null, null, builder.ToImmutable());

        _mapDataChannel.TryWrite(new PlotMapData(plotCycleData.PlotPosition, plotData, cycleDataList.ToList()));
    }

    private void WhenBoomSensorValuesReceived(object? sender, BoomSensorDataReceivedEventArgs args)
    {
        if (sender is not IBoomSensorData data)
        {
            return;
        }

        using (_lock.WaitAsDisposable())
        {
            if (_disposed)
            {
                return;
            }

            // BoomNumber is 1-based, so it is shifted to index the boom list.
            BoomPosition boomPosition = BoomPositions[data.BoomNumber - 1];
            if (boomPosition.CurrentPlot is null || boomPosition.SkipCurrentPlot)
            {
                // a latent value for a boom sensor that is not over a plot being recorded
                return;
            }

            if (boomPosition.CurrentPlot != _activePlotCycleData?.PlotPosition
                && boomPosition.CurrentPlot != _nextPlotCycleData?.PlotPosition)
            {
                // a flow rate reading on a plot we have not been informed of previously
                ToastNotificationPost.SendError(
                    Resources.Applicator_traveled_through_plots_in_an_unexpected_way,
                    Resources.Unexpected_Application_Path);
                _logger.LogError($"Current boom plot {boomPosition.CurrentPlot} does not match active plot {_activePlotCycleData.PlotPosition} or next plot {_nextPlotCycleData?.PlotPosition}");
                return;
            }

            // The reading goes to whichever open record matches the boom's plot; the check above
            // guarantees one of them does.
            PlotCycleData plotCycleData = boomPosition.CurrentPlot == _activePlotCycleData.PlotPosition
                ? _activePlotCycleData
                : _nextPlotCycleData!;

            // now figure out the cycle to record the values in
            bool mustStartNewCycle = !plotCycleData.TryGetModuleDataMap(data.ModuleNumber, out ModuleCycleDataMap? moduleDataMap)
                || moduleDataMap.IsEmpty()
                || moduleDataMap.Last.Values.ContainsKey(data.ApplicationRateProperty);

            // A new cycle starts when the module has none yet, its last cycle already holds this
            // sensor's application rate, or this is the module's first sensor, so sensors on one
            // module share a cycle while repeat readings do not.
            if (data.IsFirstSensorOnModule || mustStartNewCycle)
            {
                plotCycleData.AddNewCycle(data.ModuleNumber);

                if (moduleDataMap is null)
                {
                    // this path should complete successfully since we just created a module record in AddNewCycle
                    plotCycleData.TryGetModuleDataMap(data.ModuleNumber, out moduleDataMap);
                }
            }

            // Both rates are added to the module's latest cycle.
            moduleDataMap!.Last?.AddSensorData(data.ApplicationRateProperty, args.ApplicationRate);
            moduleDataMap.Last?.AddSensorData(data.FlowRateProperty, args.FlowRate);
        }
    }

    /// <summary>
    /// Readings are ignored while no plot is active; otherwise each one opens a new pressure cycle
    /// in the active plot and, when present, in the next plot, so both record the same value.
    /// </summary>
    private void WhenPressureValueReceived(object? sender, DevicePropertyValueReceivedEventArgs args)
    {
        using (_lock.WaitAsDisposable())
        {
            if (_disposed)
            {
                return;
            }

            if (_activePlotCycleData is null)
            {
                return;
            }

            // The event value is converted to a double before it is stored as pressure.
            double pressure = Convert.ToDouble(args.Value);
            int cycle = _activePlotCycleData.AddNewCycle(PressureModuleNumber);
            _activePlotCycleData.AddCycleData(PressureModuleNumber, cycle, _pressureProperty, pressure);

            if (_nextPlotCycleData is null)
            {
                return;
            }
            
            cycle = _nextPlotCycleData.AddNewCycle(PressureModuleNumber);
            _nextPlotCycleData.AddCycleData(PressureModuleNumber, cycle, _pressureProperty, pressure);
        }
    }

    /// <summary>
    /// Claims only the sensor cycle property's trait, marking it handled and repetitive; other
    /// properties are left for other handlers.
    /// </summary>
    private void WhenCustomizeTrait(object? sender, DevicePropertyTraitCustomizationEventArgs e)
    {
        if (e.Handled)
        {
            // if something has already dealt with the trait change don't do anything
            return;
        }

        if (!e.DeviceProperty!.Equals(_sensorCycleProperty))
        {
            return;
        }

        e.Handled = true;
        e.IsRepetitive = true;
    }
}
