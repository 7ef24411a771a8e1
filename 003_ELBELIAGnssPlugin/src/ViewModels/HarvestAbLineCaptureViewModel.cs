/*
 * Captures an AB line from a logged harvest pass. Once APoint and APlot are set and BeginSampling
 * runs, GNSS fixes at least 0.2 m apart are added to a locked list, and a background thread wakes
 * for each new sample. On each wake the thread recomputes a trimmed circular-mean bearing from the
 * A point to the samples and projects a B point across the full field depth through the AB-line
 * wizard. It then checks whether the pass has reached the field end or drifted off the line, which
 * counts as a turn. Each outcome (save, prompt or failure toast) sets the cancel event, so
 * sampling stops.
 */
using SELVEREN.Common.Units;
using SELVEREN.Common.Core.Units;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using GARRINIX.Units;
using Mvvm.Overlay.Notification;
using GalaSoft.MvvmLight;
using ELBELIA.Alta;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Views;
using static ELBELIA.Gnss.Plugin.Properties.Resources;
using System;
using SELVEREN.Common.Logging;
using System.Collections.Generic;
using System.Linq;
using SELVEREN.Common;
using System.Threading;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
    /// <summary>
    /// Experimental code to capture AB Lines from a logged pass
    /// </summary>
    public class HarvestAbLineCaptureViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Shortest A-to-B length, in meters, that a captured or prompted line may have; anything
        /// shorter fails with InsufficientDistance.
        /// </summary>
        private const double MinimumDistance = 12;
        /// <summary>
        /// A fix closer than this many meters to the previous sample (or to APoint before the first
        /// sample) is ignored, so a stationary machine does not flood the list.
        /// </summary>
        private const double MinimumSampleDistance = 0.2;
        /// <summary>
        /// Cross-track distance, in meters, from the projected line at which any single sample
        /// marks the pass as turning.
        /// </summary>
        private const double TurnThresholdDistance = 3;

        /// <summary>
        /// Manual-reset, so once set it stays set: it ends the SampleTask loop and makes
        /// WhenGnssPositionReceived drop fixes until BeginSampling resets it.
        /// </summary>
        private readonly ManualResetEvent _cancelSamplingEvent = new ManualResetEvent(false);
        private readonly double _forwardOffset;
        private readonly double _leftOffset;
        private readonly IViewModelLocator _locator;
        /// <summary>
        /// Guards _samples and _lastSample, which the GNSS event thread writes while the sampling
        /// thread reads.
        /// </summary>
        private readonly object _sampleLock = new object();
        private readonly ILogger _logger;
        private readonly List<GnssPosition> _samples = new List<GnssPosition>();
        /// <summary>
        /// Auto-reset, so several fixes arriving before the thread wakes collapse into one wake; no
        /// samples are lost because each pass reprocesses the whole list.
        /// </summary>
        private readonly AutoResetEvent _sampleTakenEvent = new AutoResetEvent(false);
        private readonly QuadFieldHostViewModel _parent;
        private readonly IGnssPlugin _plugin;
        private readonly IApplicationServiceProvider _serviceProvider;
        private ABLineOrientation? _abLineOrientation;
        private double _averageBearing;
        private double _bearingStandardDeviation;
        private IHarvestAbLineCaptureStep _currentStep;
        private object _innerContent;
        private GnssPosition _lastSample;
        private int _processedSamples;
        private FieldABLine _projectedAbLine;
        private double _projectedError;
        private Thread _samplingThread;

        #endregion

        #region Constructors
        
        public HarvestAbLineCaptureViewModel(IApplicationServiceProvider serviceProvider, QuadFieldHostViewModel parent, IViewModelLocator locator)
        {
            _serviceProvider = serviceProvider;
            _parent = parent;
            _locator = locator;
            _plugin = serviceProvider.GetService<IGnssPlugin>();

            var offset = _plugin.Manager.WidthOffsetProperty.UnitValue;
            offset = offset.ConvertTo(Unit.Meter);
            _leftOffset = offset.ToDouble();

            offset = _plugin.Manager.LengthOffsetProperty.UnitValue;
            offset = offset.ConvertTo(Unit.Meter);
            _forwardOffset = offset.ToDouble();

            _logger = serviceProvider.GetService<ILogger>();

            Step1 = new HarvestAbLineCaptureStep1(this, _plugin, _logger, serviceProvider);
            Step2 = new HarvestAbLineCaptureStep2(this, _plugin, _logger, serviceProvider);

            CurrentStep = Step1;

            _plugin.GnssModule.GnssPositionReceived += WhenGnssPositionReceived;
        }

        #endregion

        #region Events
        public event EventHandler<FieldABLine> ProjectedAbLineChanged;
        #endregion

        #region Properties
        public ABLineStep4 ABLineStep4 { get; set; }

        /// <summary>
        ///     Gets or sets the A plot of the plot pair.
        /// </summary>
        public PlotPosition APlot { get; set; }

        /// <summary>
        ///     Gets the A point.
        /// </summary>
        public GnssPosition APoint { get; set; }

        public GnssPosition CurrentPosition { get; set; }

        /// <summary>
        /// Assigning a step first publishes its view as InnerContent and only then calls OnShow, so
        /// the step is shown with its view already in place; null clears the content and skips
        /// OnShow.
        /// </summary>
        public IHarvestAbLineCaptureStep CurrentStep
        {
            get { return _currentStep; }
            set
            {
                _currentStep = value;
                InnerContent = _currentStep?.View;
                _currentStep?.OnShow();
            }
        }

        public object InnerContent
        {
            get { return _innerContent; }
            set { Set(ref _innerContent, value); }
        }

        public MapSize MapSize { get; private set; }

        public PlotDimension PlotDimensions { get; private set; }

        /// <summary>
        /// The setter raises ProjectedAbLineChanged on every assignment, even with an equal value,
        /// and handlers run on the assigning thread, which from SampleTask is the background
        /// thread.
        /// </summary>
        public FieldABLine ProjectedAbLine
        {
            get { return _projectedAbLine; }
            set
            {
                _projectedAbLine = value;
                ProjectedAbLineChanged?.Invoke(this, value);
            }
        }

        public HarvestAbLineCaptureStep1 Step1 { get; }
        public HarvestAbLineCaptureStep2 Step2 { get; }

        /// <summary>
        /// Horizontal passes are rejected by SampleTask before any end-of-field check, which is why
        /// CheckReachedEndOfField only handles the vertical orientations.
        /// </summary>
        private bool IsHorizontal =>
            _abLineOrientation is ABLineOrientation.LeftToRight or ABLineOrientation.RightToLeft
                or ABLineOrientation.Pass1LeftToRight or ABLineOrientation.Pass2RightToLeft;

        private bool IsTopToBottom =>
            _abLineOrientation is ABLineOrientation.TopToBottom or ABLineOrientation.Pass1TopToBottom;

        #endregion

        #region Methods

        private static double AngleDifference(double a, double b)
        {
            // Wraps a minus b into [-180, 180). Example: a = 10, b = 350 gives 10 - 350 + 180 =
            // -160, wrapped to 200, minus 180 = 20 degrees.
            return ModNoNegative(a - b + 180, 360) - 180;
        }

        /// <summary>
        /// Circular mean: each bearing becomes a unit vector, the vectors are averaged and the
        /// angle of the mean vector is taken, so bearings across north average correctly.
        /// </summary>
        private static double ComputeAverageBearing(double[] bearings)
        {
            var points = bearings
                .Select(b => new Point2D(Math.Cos(b.ToRadians()), Math.Sin(b.ToRadians())))
                .ToArray();

            var sum = points.Aggregate(new Point2D(0, 0), (sum, p) => sum + p);
            var average = sum / points.Length;

            // Example: 350 and 10 give vectors (0.985, -0.174) and (0.985, 0.174), averaging to
            // (0.985, 0), so the result is 0 rather than 180. The result is in (-180, 180];
            // callers wrap it with ModNoNegative. When X is exactly zero the method returns 0.
            return (average.X != 0 ? Math.Atan2(average.Y, average.X) : 0).ToDegrees();
        }

        /// <summary>
        /// Computes a modulo whose result is never negative.
        /// </summary>
        private static double ModNoNegative(double a, double b)
        {
            // Floor-based rather than truncating, so for example -160 mod 360 gives -160 + 360 =
            // 200 where the % operator would give -160.
            return a - Math.Floor(a / b) * b;
        }

        /// <summary>
        /// The sample list is cleared under the lock because the GNSS handler may be adding to it
        /// concurrently. The cancel event is reset before the thread starts, so the new loop does
        /// not exit immediately.
        /// </summary>
        public void BeginSampling()
        {
            lock (_sampleLock)
            {
                _samples.Clear();
            }

            _cancelSamplingEvent.Reset();
            _processedSamples = 0;
            _samplingThread = new Thread(SampleTask);
            _samplingThread.Start();
        }

        public override void Cleanup()
        {
            // Sets the cancel event, so a running SampleTask leaves its loop at its next wait.
            EndSampling();
            ABLineStep4?.Cleanup();
        }

        /// <summary>
        /// Returns true once the straight-line distance from the A point to the current fix covers
        /// the plots and alleys between the start plot and the field edge in the pass direction.
        /// Horizontal orientations throw.
        /// </summary>
        private bool CheckReachedEndOfField(GnssPosition position, GnssPosition aPoint, ABLineOrientation orientation, PlotPosition startPlot, MapInfo mapInfo)
        {
            double alleyLength = mapInfo.AlleyLength / 1000; //in meters

            double distanceAToB;

            switch (orientation)
            {
                case ABLineOrientation.BottomToTop:
                case ABLineOrientation.Pass2BottomToTop:
                    // Example: RangesDeep 10, start range 3, PlotLength 5 and a 1 m alley give 8 ×
                    // 5 + 7 × 1 = 47 m.
                    distanceAToB = (mapInfo.MapSize.RangesDeep - startPlot.Range + 1) * mapInfo.PlotLength +
                                   (mapInfo.MapSize.RangesDeep - startPlot.Range) * alleyLength;
                    break;
                case ABLineOrientation.TopToBottom:
                case ABLineOrientation.Pass1TopToBottom:
                    // Example: start range 3, PlotLength 5 and a 1 m alley give 3 × 5 + 2 × 1 = 17
                    // m, toward range 1.
                    distanceAToB = startPlot.Range * mapInfo.PlotLength + (startPlot.Range - 1) * alleyLength;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(orientation), orientation, null);
            }

            double distance = aPoint.DistanceTo(position).Meters;

            return distance >= distanceAToB;
        }

        private FieldABLine ComputeProjectedAbLine(GnssPosition aPoint, double bearing, double fieldDepth, PlotPosition aPlot, MapInfo mapInfo)
        {
            // B is projected from A along the bearing for the full field depth, not placed at the
            // current position.
            GnssPosition projectedBPoint = GreatCircle.GetDestinationCoordinate(aPoint, bearing, fieldDepth);

            return new FieldABLine(aPoint, projectedBPoint, _abLineOrientation.Value, mapInfo.MapSize.RangesDeep, mapInfo.MapSize.RowsWide);
        }

        private double ComputeProjectedError(double bearingStandardDeviation, GeoDistance fieldDepth)
        {
            // Lateral offset at the far end of a line whose bearing is off by one standard
            // deviation. Example: 1 degree over 100 m gives sin(1°) × 100 ≈ 1.75 m.
            return Math.Sin(bearingStandardDeviation.ToRadians()) * (fieldDepth.Meters);
        }

        /// <summary>
        /// Bearings are measured from the A point to each sample, so the first few samples close to
        /// A carry large angular noise.
        /// </summary>
        private void ComputeSampleStasitics(List<GnssPosition> samples, GnssPosition aPoint, out double averageBearing, out double bearingStandardDeviation)
        {
            // Calculate the average bearing, rejecting any outleirs. A bearing is 'pointing East' if it is 90 degrees, 'pointing North' if it is 0 degrees. Bearings wrap around.
            double[] samplesArray = samples
                .Select(sample => GreatCircle.GetBearing(aPoint, sample))
                .ToArray();

            // This mean uses all samples, before trimming, and every deviation below is measured
            // against it.
            double avgBearing = ComputeAverageBearing(samplesArray);

            // A good estimate of the standard deviation of the difference of a bearing from the average bearing. This value is the projected error.
            double[] deviations = samplesArray
                .Select(bearing => Math.Pow(AngleDifference(avgBearing, bearing), 2))
                .ToArray();

            Tuple<int, double>[] deviationsWithIndices = deviations
                .Select((error, index) => new Tuple<int, double>(index, error))
                .ToArray();

            // With more than 8 samples, the 75% with the largest squared deviation are dropped and
            // only the closest quarter is kept. Example: 12 samples drop 9 and keep 3. With 8 or
            // fewer, nothing is dropped.
            int[] trimmedPoints = samples.Count > 8
                ? deviationsWithIndices.OrderByDescending(n => n.Item2).Take((int)(samples.Count * 0.75)).Select(n => n.Item1).ToArray()
                : new int[0];

            var filteredSamples = samplesArray
                .Where((sample, index) => !trimmedPoints.Contains(index))
                .ToArray();

            // Filtering by position works because deviationsWithIndices is in the same order as
            // samplesArray, so the same indices are removed from both.
            var filteredDeviations = deviationsWithIndices
                .Where((sample, index) => !trimmedPoints.Contains(index))
                .ToArray();

            //Standard deviations
            var standardDeviation = Math.Sqrt(filteredDeviations.Average(n => n.Item2));

            // Wrap-aware mean of the kept bearings, kept in [0, 360). SampleTask later overwrites
            // it with the line's own bearing.
            averageBearing = ModNoNegative(ComputeAverageBearing(filteredSamples), 360);
            bearingStandardDeviation = standardDeviation;
        }

        private void EndSampling()
        {
            // Only signals the event; it does not join the thread. It is also called from the
            // sampling thread itself on every finishing path.
            _cancelSamplingEvent.Set();
        }

        private void FailBPoint(FailureReason failureReason)
        {
            // Sampling is stopped before the toast, so no further wake reprocesses the samples
            // after a failure.
            EndSampling();

            switch (failureReason)
            {
                case FailureReason.ErrorTooLarge:
                    ToastNotification.SendError(Failed_to_capture_AB_line__Bearing_deviation_is_too_large_, AB_Line_Capture_Failed);
                    break;
                case FailureReason.Orientation:
                    ToastNotification.SendError(Failed_to_determine_AB_line_orientation__Make_sure_you_are_not_using_random_navigation_, AB_Line_Capture_Failed);
                    break;
                case FailureReason.InsufficientDistance:
                    ToastNotification.SendError(Insufficient_distance_traveled_to_capture_AB_line_, AB_Line_Capture_Failed);
                    break;
                case FailureReason.HorizontalPass:
                    ToastNotification.SendError(Cannot_automatically_capture_horizontal_AB_line__, AB_Line_Capture_Failed);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(failureReason), failureReason, null);
            }
        }

        private void FinalizeAbLine(IMapStorageAccess storageAccess, FieldABLine offsetAbLine)
        {
            // Called either from the sampling thread at the end of the field or from the Yes
            // action of the prompt. In both cases only this single line is passed to SaveABLines,
            // and the parent then returns to the field view.
            EndSampling();

            ReservedGnssSettings.SaveABLines(storageAccess.Storage, new[] { offsetAbLine });

            ToastNotification.SendSuccess(Successfully_captured_AB_line_from_harvest_pass_, AB_Line_Created);
            _parent.DisplayFieldView();
        }

        private bool IsTurning(GnssPosition aPoint, double averageBearing, double fieldDepth)
        {
            // The test line runs from A along the current average bearing, which SampleTask has
            // already replaced with the wizard line's bearing.
            var projectedB = GreatCircle.GetDestinationCoordinate(aPoint, averageBearing, fieldDepth);

            lock (_sampleLock)
            {
                // A single sample 3 m or more off the line is enough. Because all samples since A
                // are checked, one early outlier also triggers this.
                return _samples.Any(sample => Math.Abs(GreatCircle.GetCrossTrackError(aPoint, projectedB, sample).Meters) >= TurnThresholdDistance);
            }
        }

        private void PromptTakeBPoint(IMapStorageAccess storageAccess)
        {
            // Sampling stops before the question is asked, so the prompt shows at most once per
            // run.
            EndSampling();

            UserNotification.SendWarning(
                Your_pass_appears_to_have_ended_before_the_end_of_the_field__Would_you_like_to_use_this_pass_to_capture_an_AB_line_,
                Pass_Aborted,
                UserNotificationAction.ForAction(() => FinalizeAbLine(storageAccess, _projectedAbLine), Resource.Yes),
                UserNotificationAction.ForAction(() => { return; }, Resource.No));
        }

        private void SampleTask()
        {
            // Map data and derived sizes are read once per sampling run, on the background thread.
            var storageAccess = _serviceProvider.GetService<IMapStorageAccess>();
            var navigator = _serviceProvider.GetService<INavigator>();
            var mapInfo = storageAccess.Storage.GetMapInfo();

            // AlleyLength is divided by 1000 as in CheckReachedEndOfField. Example: PlotLength 5,
            // AlleyLength 1000 and 10 ranges give (5 + 1) × 10 = 60 m.
            var fieldDepth = new GeoDistance((mapInfo.PlotLength + (mapInfo.AlleyLength / 1000)) * mapInfo.MapSize.RangesDeep);
            var maximumBearingDeviation = (mapInfo.PlotWidth / 2.0 * 100);

            // Published for other code to read; these are set on the sampling thread without
            // raising property change.
            MapSize = mapInfo.MapSize;
            PlotDimensions = ReservedGnssSettings.GetPlotDimensions(storageAccess.Storage);

            var waitHandles = new WaitHandle[] { _cancelSamplingEvent, _sampleTakenEvent };

            // WaitAny returns the index of the signalled handle. Index 0, the cancel event, ends
            // the loop; index 1 means at least one new sample. The cancel event comes first, so it
            // wins when both are set.
            while (WaitHandle.WaitAny(waitHandles) != 0)
            {
                lock (_sampleLock)
                {
                    // Statistics are computed inside the lock so the list cannot grow while it is
                    // being enumerated.
                    _processedSamples = _samples.Count;

                    ComputeSampleStasitics(_samples, APoint, out _averageBearing, out _bearingStandardDeviation);
                }

                if (_abLineOrientation is null)
                {
                    // Orientation is resolved once per view-model and kept. A null result retries
                    // on the next sample, unless TryGetAbLineOrientation has already cancelled
                    // sampling.
                    _abLineOrientation = TryGetAbLineOrientation(mapInfo, navigator);

                    if (_abLineOrientation is null)
                    {
                        continue;
                    }
                }

                if (IsHorizontal)
                {
                    FailBPoint(FailureReason.HorizontalPass);
                    return;
                }

                FieldABLine projectedAbLine = ComputeProjectedAbLine(APoint, _averageBearing, fieldDepth.Meters, APlot, mapInfo);

                FieldABLineWizardViewModel fieldABLineWizardViewModel = _locator.GetFromKernel<FieldABLineWizardViewModel>
                    (ViewContext.CleanOnMain);

                // The wizard builds the line, and the first line of the resulting ABLineStep4 is
                // used as the projection. If it yields none, the loop waits for the next sample.
                bool isValid = fieldABLineWizardViewModel.LoadAbLine(projectedAbLine);

                ABLineStep4 = new ABLineStep4(null, fieldABLineWizardViewModel, true, true);

                ProjectedAbLine = ABLineStep4.ABLines.FirstOrDefault();

                if (ProjectedAbLine is null)
                {
                    continue;
                }

                // From here on the bearing is the wizard line's own, not the sample mean, and
                // IsTurning tests against it.
                _averageBearing = ProjectedAbLine?.ABLineBearing ?? 0;

                _projectedError = ComputeProjectedError(_bearingStandardDeviation, fieldDepth);

                // End of field is checked before turning, so a turn at the far edge finalizes the
                // line instead of prompting.
                bool endReached = CheckReachedEndOfField(CurrentPosition, APoint, _abLineOrientation.Value, APlot, mapInfo);

                if (endReached)
                {
                    if (ProjectedAbLine.PointA.DistanceTo(ProjectedAbLine.PointB).Meters < MinimumDistance)
                    {
                        FailBPoint(FailureReason.InsufficientDistance);
                        return;
                    }

                    // The projected error in meters is compared with PlotWidth / 2 × 100 as
                    // computed at the start of SampleTask.
                    if (_projectedError < maximumBearingDeviation)
                    {
                        FinalizeAbLine(storageAccess, ProjectedAbLine);
                    }
                    else
                    {
                        FailBPoint(FailureReason.ErrorTooLarge);
                    }

                    // Every path inside the end-of-field branch has already stopped sampling, so
                    // the thread exits.
                    return;
                }

                bool isTurning = IsTurning(APoint, _averageBearing, fieldDepth.Meters);

                if (isTurning)
                {
                    // A turn before the field end asks the user whether to keep the line, but only
                    // if the error is small enough and the line is at least MinimumDistance long.
                    if (_projectedError < maximumBearingDeviation)
                    {
                        if (_projectedAbLine.PointA.DistanceTo(ProjectedAbLine.PointB).Meters < MinimumDistance)
                        {
                            FailBPoint(FailureReason.InsufficientDistance);
                            return;
                        }

                        PromptTakeBPoint(storageAccess);
                    }
                    else
                    {
                        FailBPoint(FailureReason.ErrorTooLarge);
                    }

                    return;
                }
            }
        }

        private ABLineOrientation? TryGetAbLineOrientation(MapInfo mapInfo, INavigator navigator)
        {
            try
            {
                // First on the current piece throws if it has no collectors. That exception, like
                // every exception here, is caught below and turns into a null result.
                var plot = navigator.CurrentCollectorPiece.Collectors.First();
                var nextCollectorPiece = navigator.PeekNextCollectorPiece();
                var nextPlot = nextCollectorPiece?.Collectors?.First();

                // If navigation has no next plot, sampling is cancelled and the user warned. The
                // throw then lands in the catch, so SampleTask gets null and its next wait sees
                // the cancel event.
                if (nextPlot is null)
                {
                    EndSampling();
                    UserNotification.SendWarning(
                        Cannot_determine_AB_line_orientation_because_navigation_pattern_ends_after_this_plot_,
                        AB_Line_Capture_Failed);
                    throw new InvalidOperationException("Cannot determine AB line orientation.");
                }

                if (navigator.CurrentPrimaryDirection == NavigationDirection.Decreasing)
                {
                    // Example: with 6 rows and 2 observers, starting at row 5 gives
                    // Pass2BottomToTop and any other row gives BottomToTop. A field no wider than
                    // the observer count always gives BottomToTop.
                    return (plot.Row == mapInfo.MapSize.RowsWide + 1 - navigator.NumberOfObservers) &&
                        (mapInfo.MapSize.RowsWide > navigator.NumberOfObservers)
                        ? ABLineOrientation.Pass2BottomToTop
                        : ABLineOrientation.BottomToTop;
                }

                if (navigator.CurrentPrimaryDirection == NavigationDirection.Increasing)
                {
                    // The pass-one variant is chosen only when starting in the last row, RowsWide,
                    // of a field wider than the observer count.
                    return (plot.Row == mapInfo.MapSize.RowsWide) &&
                        (mapInfo.MapSize.RowsWide > navigator.NumberOfObservers)
                        ? ABLineOrientation.Pass1TopToBottom
                        : ABLineOrientation.TopToBottom;
                }

                if (navigator.CurrentPrimaryDirection == NavigationDirection.HorizontalIncreasing)
                {
                    return ABLineOrientation.LeftToRight;
                }

                if (navigator.CurrentPrimaryDirection == NavigationDirection.HorizontalDecreasing)
                {
                    return ABLineOrientation.Pass2RightToLeft;
                }

                // Any other direction is reported through the catch as null, so SampleTask keeps
                // retrying on later samples.
                throw new InvalidOperationException("Cannot determine AB line orientation.");
            }
            catch (Exception exception)
            {
                _logger.Debug(exception.Message);
                return null;
            }
        }
        private void WhenGnssPositionReceived(object sender, GnssPositionReceivedEventArgs e)
        {
            // The current position is updated for every fix, even when no sample is taken, because
            // CheckReachedEndOfField reads it.
            CurrentPosition = e.Position;

            if (DoNotSample())
            {
                return;
            }

            // Spacing is measured from the last accepted sample. _lastSample is not reset by
            // BeginSampling, so a new run measures from the previous run's last sample.
            if (e.Position.DistanceTo(_lastSample ?? APoint).Meters < MinimumSampleDistance)
            {
                return;
            }

            lock (_sampleLock)
            {
                _samples.Add(e.Position);
                _lastSample = e.Position;
                // The signal is set inside the lock, so the woken thread sees the added sample
                // when it takes the lock.
                _sampleTakenEvent.Set();
            }

            // Sampling is skipped for a null fix, after cancellation (WaitOne(0) only polls the
            // event), or before the A point is set.
            bool DoNotSample() => e.Position == null || _cancelSamplingEvent.WaitOne(0) || APoint == null;
        }
        #endregion
    }
}
