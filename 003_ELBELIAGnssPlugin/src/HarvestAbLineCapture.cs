/*
 * Captures an AB line automatically from a harvest pass that starts at a known A point. Position
 * events add spaced samples to a locked list and signal an auto-reset event. SampleTask wakes on
 * each signal, recomputes the bearing statistics, resolves the line orientation from the navigator
 * and rebuilds a projected line from A across the field depth. Reaching the field end saves or
 * fails the line, drifting off the line prompts the user to keep the partial pass, and
 * cancellation ends the loop quietly. Dispose cancels sampling and unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using DotNext.Threading;
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Gnss.Plugin.Properties;
using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Core;
using SELVEREN.Common.Units;
using SELVEREN.Common.Core.Units;
using GARRINIX;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using GARRINIX.Units;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin;

public partial class HarvestAbLineCapture : IDisposable
{
    /// <summary>
    /// Shortest distance in metres between A and B that a saved line may have.
    /// </summary>
    private const double MinimumDistance = 12;
    /// <summary>
    /// New positions closer than this many metres to the previous sample, or to A before any sample
    /// exists, are dropped.
    /// </summary>
    private const double MinimumSampleDistance = 0.2;
    /// <summary>
    /// Cross-track distance in metres at which any one sample counts as leaving the straight pass.
    /// </summary>
    private const double TurnThresholdDistance = 3;
    private readonly double _forwardOffset;
    private readonly IGnssPlugin _plugin;
    private readonly IMapStorageAccess _mapStorageAccess;
    private readonly double _leftOffset;
    private readonly ILogger<HarvestAbLineCapture> _logger;
    private CancellationTokenSource? _cancellationTokenSource;
    private ABLineOrientation? _abLineOrientation;
    private double _averageBearing;
    private double _bearingStandardDeviation;
    private readonly INavigator _navigator;
    private GnssPosition? _lastSample;
    /// <summary>
    /// Guards _samples, which the position event handler writes while the sampling loop and
    /// IsTurning read it.
    /// </summary>
    private readonly object _sampleLock = new();
    private readonly List<GnssPosition> _samples = new();
    private int _processedSamples;
    private FieldABLine? _projectedAbLine;
    private double _projectedError;
    public PlotDimension PlotDimensions;
    private Task? _samplingTask;
    /// <summary>
    /// Auto-reset, so several Sets between waits wake SampleTask only once; that is enough because
    /// each wake reprocesses the whole sample list.
    /// </summary>
    private readonly AsyncAutoResetEvent _sampleTakenEvent = new AsyncAutoResetEvent(false);

    public HarvestAbLineCapture(IGnssPlugin gnssPlugin, IMapStorageAccess mapStorageAccess, INavigator navigator, ILogger<HarvestAbLineCapture> logger)
    {
        _plugin = gnssPlugin ?? throw new ArgumentNullException(nameof(gnssPlugin));
        _mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
        _navigator = navigator ?? throw new ArgumentNullException(nameof(navigator));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        _leftOffset = _plugin.Manager.WidthOffsetProperty.UnitValue.ConvertTo(Unit.Meter).ToDouble();
        _forwardOffset = _plugin.Manager.LengthOffsetProperty.UnitValue.ConvertTo(Unit.Meter).ToDouble();
        // The handler stays subscribed until Dispose, which also cancels sampling.
        _plugin.GnssModule.GnssPositionReceived += WhenGnssPositionReceived;
    }

    public event EventHandler<AsyncEventArgs>? AbLineFinalized;
    public event EventHandler<AsyncEventArgs>? ProjectedAbLineUpdated;

    public PlotPosition APlot { get; private set; }

    public GnssPosition APoint { get; private set; }
    public GnssPosition? CurrentPosition { get; set; }
    public GeoDistance FieldDepth { get; private set; }
    public MapInfo MapInfo { get; private set; }

    public FieldABLine ProjectedAbLine
    {
        get
        {
            // Until a projected line exists, it falls back to a line from A to the current
            // position, or to A itself. This fallback needs an orientation, and .Value throws if
            // none is found.
            return _projectedAbLine ?? new FieldABLine(APoint, CurrentPosition ?? APoint,
                _abLineOrientation ?? TryGetAbLineOrientation(MapInfo, _navigator).Value,
                MapInfo.MapSize.RangesDeep, MapInfo.MapSize.RowsWide);
        }
    }

    /// <summary>
    /// The four horizontal orientations (along a bottom or top edge) are produced by west or east travel, which this
    /// capture rejects.
    /// </summary>
    private bool IsHorizontal
    {
        get
        {
            return _abLineOrientation is ABLineOrientation.BottomRightToBottomLeft or ABLineOrientation.BottomLeftToBottomRight or
                ABLineOrientation.TopRightToTopLeft or ABLineOrientation.TopLeftToTopRight;
        }
    }

    /// <summary>
    /// Compute the average bearing of a list of bearings using signed trigonometric aggregation.
    /// </summary>
    private static double ComputeAverageBearing(IEnumerable<double> bearings)
    {
        // Averaging unit vectors avoids the wrap at 0/360. For example, bearings 350 and 10 have
        // sines that cancel, so the mean is atan2(0, 0.985) = 0 degrees, not 180.
        var unitVectors = bearings.Select(b => new Point2D(Math.Cos(b.ToRadians()), Math.Sin(b.ToRadians())));
        var average = unitVectors.Aggregate(new Point2D(0, 0), (sum, p) => sum + p) / unitVectors.Count();
        return (average.X != 0 ? Math.Atan2(average.Y, average.X) : 0.0).ToDegrees();
    }


    public void BeginSampling()
    {
        // The list is cleared under the lock so the event handler never adds to it while it is
        // being reset.
        lock (_sampleLock)
            _samples.Clear();

        // Cancelling the previous source makes an earlier SampleTask throw at its next wait and
        // return.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = new CancellationTokenSource();
        _processedSamples = 0;
        _abLineOrientation = null;
        _projectedAbLine = null;

        _samplingTask = Task.Run(SampleTask);
    }

    public void Dispose()
    {
        EndSampling();
        _plugin.GnssModule.GnssPositionReceived -= WhenGnssPositionReceived;
    }

    private bool CheckReachedEndOfField(GnssPosition position, GnssPosition aPoint, ABLineOrientation orientation, PlotPosition startPlot, MapInfo mapInfo)
    {
        // This is the distance from A to the far edge of the field. Left-edge lines count the
        // ranges up to the start plot, and right-edge lines count from it to the last range. With
        // PlotLength 6, AlleyLength 2000 and start range 5, the left-edge case gives 5*6 + 4*2 =
        // 38 m. With 10 ranges deep, the right-edge case gives 6*6 + 5*2 = 46 m.
        var fieldEndDistance = orientation switch
        {
            ABLineOrientation.BottomLeftToTopLeft or ABLineOrientation.TopLeftToBottomLeft =>
                (startPlot.Range * mapInfo.PlotLength) + ((startPlot.Range - 1) * (mapInfo.AlleyLength / 1000)),
            ABLineOrientation.BottomRightToTopRight or ABLineOrientation.TopRightToBottomRight =>
                ((mapInfo.MapSize.RangesDeep - startPlot.Range + 1) * mapInfo.PlotLength) + ((mapInfo.MapSize.RangesDeep - startPlot.Range) * (mapInfo.AlleyLength / 1000)),
            _ => throw new ArgumentOutOfRangeException(nameof(orientation))
        };

        return aPoint.DistanceTo(position).Meters >= fieldEndDistance;
    }

    private FieldABLine ComputeProjectedAbLine(GnssPosition aPoint, double bearing, double fieldDepth, MapInfo mapInfo)
    {
        // B is placed fieldDepth metres from A along the bearing; _abLineOrientation must already
        // be set or .Value throws.
        var estimatedB = GeoMath.GetDestinationCoordinate(aPoint, bearing, fieldDepth);
        return new FieldABLine(aPoint, estimatedB, _abLineOrientation.Value,
            mapInfo.MapSize.RangesDeep, mapInfo.MapSize.RowsWide);
    }

    private double ComputeProjectedError(double bearingStandardDeviation, GeoDistance fieldDepth)
    {
        // This gives the lateral spread at the far end. A deviation of 0.01 over an 80 m field
        // gives sin(0.01)*80, about 0.8 m; Math.Sin reads its argument as radians.
        return Math.Sin(bearingStandardDeviation) * fieldDepth.Meters;
    }

    private void EndSampling()
    {
        _cancellationTokenSource?.Cancel();
    }

    private void FailBPoint(FailureReason failureReason)
    {
        // Cancelling stops further sampling: the handler then ignores positions, and SampleTask
        // returns at its next wait.
        EndSampling();
        var message = failureReason switch
        {
            FailureReason.ErrorTooLarge => Resources.Failed_to_capture_AB_line__Bearing_deviation_is_too_large_,
            FailureReason.Orientation => Resources.Failed_to_determine_AB_line_orientation__Make_sure_you_are_not_using_random_navigation_,
            FailureReason.InsufficientDistance => Resources.Insufficient_distance_traveled_to_capture_AB_line_,
            FailureReason.HorizontalPass => Resources.Cannot_automatically_capture_horizontal_AB_line__,
            _ => throw new ArgumentOutOfRangeException(nameof(failureReason))
        };
        ToastNotificationPost.SendError(message, Resources.AB_Line_Capture_Failed);
    }

    private async Task FinalizeAbLine(IMapStorageAccess storageAccess, FieldABLine offsetAbLine, PlotDimension plotDimensions)
    {
        EndSampling();
        await storageAccess.Storage.SaveABLines(new List<FieldABLine> { offsetAbLine }, plotDimensions);

        ToastNotificationPost.SendSuccess(Resources.Successfully_captured_AB_line_from_harvest_pass_, Resources.AB_Line_Created);
        await AbLineFinalized.InvokeAsync(this);
    }

    private bool IsTurning(GnssPosition aPoint, double averageBearing, double fieldDepth)
    {
        // Project a line along the average bearing to compare the current sample against.
        var projectedB = GeoMath.GetDestinationCoordinate(aPoint, averageBearing, fieldDepth);

        // Check that any of the samples is more than the turn threshold distance from the line
        // (in both directions) by computing the absolute value of the the cross track error.
        lock (_sampleLock)
            return _samples.Any(sample => Math.Abs(GeoMath.GetCrossTrackError(aPoint, projectedB, sample).Meters) >= TurnThresholdDistance);
    }

    private void PromptTakeBPoint(IMapStorageAccess storageAccess)
    {
        // Sampling stops at once. The line is saved only if the user picks Yes, and it then uses
        // ProjectedAbLine as it stands at that moment.
        EndSampling();
        UserNotificationPost.SendWarning(
            Resources.Your_pass_appears_to_have_ended_before_the_end_of_the_field__Would_you_like_to_use_this_pass_to_capture_an_AB_line_,
            Resources.Pass_Aborted,
            NotificationAction.ForAction(() => FinalizeAbLine(storageAccess, ProjectedAbLine, PlotDimensions), ELBELIA.Alta.Properties.Resource.Yes),
            NotificationAction.NoOp(ELBELIA.Alta.Properties.Resource.No));
    }

    /// <summary>
    /// Positions are ignored until APoint is set, so this call starts a capture; BeginSampling
    /// restarts the loop for the new A.
    /// </summary>
    public void ResetAPoint(GnssPosition aPoint, PlotPosition aPlot)
    {
        APoint = aPoint;
        APlot = aPlot;
        BeginSampling();
    }

    private async Task SampleTask()
    {
        MapInfo = await _mapStorageAccess.Storage.GetMapInfo();
        PlotDimensions = await _mapStorageAccess.Storage.GetPlotDimensions();
        // This is the full field length along a pass. With PlotLength 6, AlleyLength 2000 and 10
        // ranges deep, (6 + 2) * 10 = 80 m, counting one alley per range.
        FieldDepth = new GeoDistance((MapInfo.PlotLength + (MapInfo.AlleyLength / 1000)) * MapInfo.MapSize.RangesDeep);
        // Threshold compared with the projected error (metres): half the plot width, which the map holds in
        // centimetres.
        var maxError = MapInfo.PlotWidth / 2 / 100;

        // Cancellation surfaces as an exception from WaitAsync, and the catch below turns it into
        // a quiet return.
        var token = _cancellationTokenSource.Token;
        while (true)
        {
            try
            {
                await _sampleTakenEvent.WaitAsync(token);

                lock (_sampleLock)
                {
                    // Statistics are computed inside the lock so the list cannot change
                    // mid-calculation; they fill _averageBearing and _bearingStandardDeviation.
                    _processedSamples = _samples.Count;
                    ComputeSampleStatistics(_samples, APoint, out _averageBearing, out _bearingStandardDeviation);
                }

                // Skip if we cannot determine the AB line orientation yet.
                _abLineOrientation ??= TryGetAbLineOrientation(MapInfo, _navigator);
                if (_abLineOrientation is null)
                    continue;

                if (IsHorizontal)
                    FailBPoint(FailureReason.HorizontalPass);

                // The projected line is rebuilt from the fresh average bearing before the
                // field-end check reads ProjectedAbLine.
                await UpdateProjectedAbLine();
                // From here on, the stacked line's own bearing replaces the sample average, so
                // IsTurning measures drift from the line that would be saved.
                _averageBearing = ProjectedAbLine?.ABLineBearing ?? 0;
                _projectedError = ComputeProjectedError(_bearingStandardDeviation, FieldDepth);

                if (CheckReachedEndOfField(CurrentPosition, APoint, _abLineOrientation.Value, APlot, MapInfo))
                {
                    // At the field end, the line is saved only if A and B are at least 12 m apart
                    // and the projected error is below half a plot width. Every outcome ends the
                    // task.
                    if (ProjectedAbLine.PointA.DistanceTo(ProjectedAbLine.PointB).Meters < MinimumDistance)
                        FailBPoint(FailureReason.InsufficientDistance);
                    else if (_projectedError < maxError)
                        await FinalizeAbLine(_mapStorageAccess, ProjectedAbLine, PlotDimensions);
                    else
                        FailBPoint(FailureReason.ErrorTooLarge);

                    return;
                }

                // A turn away from the straight pass ends the loop early and falls through to the
                // partial-pass handling below.
                if (IsTurning(APoint, _averageBearing, FieldDepth.Meters))
                    break;
            }
            catch
            {
                return;
            }
        }
        try
        {
            // A partial pass is offered to the user only with an acceptable error and at least 12
            // m between A and B; otherwise a failure toast is shown.
            if (_projectedError < maxError)
            {
                if (ProjectedAbLine.PointA.DistanceTo(ProjectedAbLine.PointB).Meters < MinimumDistance)
                    FailBPoint(FailureReason.InsufficientDistance);
                else
                    PromptTakeBPoint(_mapStorageAccess);
            }
            else
            {
                FailBPoint(FailureReason.ErrorTooLarge);
            }
        }
        catch
        {
        }
    }

    private async Task UpdateProjectedAbLine()
    {
        // The unstacked line runs from A along _averageBearing. The stacked-plot configuration
        // then maps it to field lines, and the first of these is kept.
        var unstackedAbLine = ComputeProjectedAbLine(APoint, _averageBearing, FieldDepth.Meters, MapInfo);
        var mapInfo = MapInfo;
        var mapSize = mapInfo.MapSize;
        var plotDimensions = PlotDimensions;
        var stackedPlotsConfiguration = await _mapStorageAccess.CachedStorage.GetStackedPlotsConfiguration();
        // If no stacked line comes back, _projectedAbLine becomes null and ProjectedAbLine falls
        // back to the A-to-current-position line.
        _projectedAbLine = ViewModels.ABLineStep4
            .CreateStackedPlotAbLines(unstackedAbLine, mapSize, plotDimensions, stackedPlotsConfiguration)
            .FirstOrDefault();

        await ProjectedAbLineUpdated.InvokeAsync(this);
    }

    private ABLineOrientation? TryGetAbLineOrientation(MapInfo mapInfo, INavigator navigator)
    {
        try
        {
            // Any exception here, including the explicit one below, is logged and returns null.
            var current = navigator.CurrentCollectorPiece.Collectors[0];
            var next = navigator.PeekNextCollectorPiece()?.Collectors?[0];
            if (next is null)
            {
                // With no next piece, sampling is stopped and the user warned before the throw, so
                // SampleTask ends at its next wait instead of retrying.
                EndSampling();
                UserNotificationPost.SendWarning(Resources.Cannot_determine_AB_line_orientation_because_navigation_pattern_ends_after_this_plot_,
                    Resources.AB_Line_Capture_Failed);
                throw new InvalidOperationException("Cannot determine AB line orientation.");
            }
            // A pass uses the right edge only if the field is wider than the observers. For a
            // southward pass it must start in row RowsWide + 1 - NumberOfObservers, and for a
            // northward pass in row RowsWide. With 8 rows and 2 observers, south from row 7 gives
            // TopRightToBottomRight and north from row 8 gives BottomRightToTopRight.
            var orientation = navigator.CurrentPrimaryDirection switch
                {
                    NavigationDirection.South => current.Row == mapInfo.MapSize.RowsWide + 1 - navigator.NumberOfObservers &&
                                                 mapInfo.MapSize.RowsWide > navigator.NumberOfObservers
                        ? ABLineOrientation.TopRightToBottomRight
                        : ABLineOrientation.TopLeftToBottomLeft,
                    NavigationDirection.North => current.Row == mapInfo.MapSize.RowsWide &&
                                                 mapInfo.MapSize.RowsWide > navigator.NumberOfObservers
                        ? ABLineOrientation.BottomRightToTopRight
                        : ABLineOrientation.BottomLeftToTopLeft,
                    NavigationDirection.West => ABLineOrientation.BottomRightToBottomLeft,
                    NavigationDirection.East => ABLineOrientation.BottomLeftToBottomRight,
                    _ => throw new InvalidOperationException("Cannot determine AB line orientation.")
                };
            // Special case where the pass starts in row 1, exactly one pass remains, and the next
            // piece leaves row 1: the line is forced to BottomRightToTopRight.
            if (current.Row == 1 && mapInfo.MapSize.RowsWide - navigator.CompletedPasses == 1 &&
                mapInfo.MapSize.RowsWide > navigator.NumberOfObservers && next.Row != 1)
                orientation = ABLineOrientation.BottomRightToTopRight;
            return orientation;
        }
        catch (Exception e)
        {
            _logger.LogDebug(e, "Cannot determine AB line orientation.");
            return null;
        }
    }

    private void WhenGnssPositionReceived(object sender, GnssPositionReceivedEventArgs e)
    {
        // The position is stored before any check, so ProjectedAbLine and the field-end check see
        // the latest fix even when sampling is stopped.
        CurrentPosition = e.Position;

        if (e.Position is null)
            return;

        if (_cancellationTokenSource?.IsCancellationRequested == true)
            return;

        if (APoint is null)
            return;

        // For example, with A set and no sample yet, a fix 0.15 m from A is dropped and one 0.25 m
        // away is stored.
        if (e.Position.DistanceTo(_lastSample ?? APoint).Meters < MinimumSampleDistance)
            return;

        lock (_sampleLock)
        {
            _samples.Add(e.Position);
            _lastSample = e.Position;
            _sampleTakenEvent.Set();
        }
    }
}
