using AsyncAwaitBestPractices;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.Properties;
using DorneBex.Core.Timers;
using SELVEREN.Common.Units;
using SELVEREN.Common.Core.Units;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using GARRINIX.Units;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ELBELIA.Gnss.Plugin
{
    public class FieldObserver : IFieldObserver, IDisposable
    {
        /// <summary>
        /// Millisecond delay between adjustment periods
        /// </summary>
        [Obsolete]
        public const int AdjustmentFrequency = 30;
        /// <summary>
        /// The minimum amount of time that must pass before a event is fired which is not debounced.
        /// This time is used to smooth out erroneous or inaccurate projections
        /// </summary>
        private static readonly TimeSpan TripThresholdTime = TimeSpan.FromSeconds(2);
        /// <summary>
        /// The distance in meters that must be traveled before another billable event can be fired.
        /// </summary>
        private const double TripThresholdDistance = 1;
        /// <summary>
        /// Adjustment time based loop object
        /// </summary>
        [Obsolete]

        private readonly IPrecisePeriodicTimer _adjustmentLoopTimer;
        /// <summary>
        /// Object to lock adjustment loop
        /// </summary>
        private readonly object _adjustmentLoopLock = new();
        /// <summary>
        /// The method that does calculations during the field entry/exit events
        /// </summary>
        private FieldGeometryHelper _geometryHelper;
        /// <summary>
        /// The logger that records useful data for later retrieval
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Object to lock shared state between position updates
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// The plot event timer
        /// </summary>
        private readonly IPreciseOneShotTimer _plotTimer;
        private readonly object _plotEventLock = new();
        /// <summary>
        /// Queue of predicted plot events on the current plot position
        /// </summary>
        private readonly Queue<ProjectedPlotEvent> _projectedPlotEvents = new();
        /// <summary>
        /// The plugin/resourceProvider that is bound to this <see cref="FieldObserver"/>
        /// </summary>
        private readonly IGnssPlugin _plugin;
        /// <summary>
        /// This value is used to calculate a utc 
        /// when looking at future Stopwatch ticks values.
        /// </summary>
        private readonly DateTime _stopwatchStartTime;
        private readonly IGeoMapStorage _storage;
        /// <summary>
        /// Precise event timer
        /// </summary>
        private readonly IPreciseTimerProvider _timerProvider;
        /// <summary>
        /// The object that processes trip events
        /// </summary>
        private readonly IPreciseOneShotTimer _tripTimer;
        private readonly object _tripLock = new();
        /// <summary>
        /// Whether this object has been disposed
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// The estimated plot position
        /// </summary>
        private DeviceProperty _estimatedPlotProperty;
        /// <summary>
        /// The last plot position which caused a plot event to occur
        /// </summary>
        private PlotPosition _lastEventPlot;

        /// <summary>
        /// The last projected entry point.
        /// This can differ from the LastPlotEntered when a debounce has occurred.
        /// </summary>
        private (PlotPosition plot, Edge edge) _lastPlotEntered;
        /// <summary>
        /// The last plot event edge
        /// </summary>
        private Edge _lastPlotEventEdge;
        /// <summary>
        /// The last plot event location
        /// </summary>
        private GnssPosition _lastPlotEventLocation;
        /// <summary>
        /// The last plot event type
        /// </summary>
        private PlotEventType _lastPlotEventType;
        /// <summary>
        /// The last projected exiting point.
        /// This can differ from the LastPlotExited when a debounce has occurred.
        /// </summary>
        private (PlotPosition plot, Edge edge) _lastPlotExited;
        /// <summary>
        /// The last position processed by the FieldObserver
        /// </summary>
        private GnssPosition _lastPosition;
        /// <summary>
        /// The last region the observer was in
        /// </summary>
        private FieldRegion _lastRegion;
        /// <summary>
        /// The last trip point
        /// </summary>
        private GnssPosition _lastTripPoint;
        /// <summary>
        /// Whether the event threshold distance has been met
        /// </summary>
        private bool _plotEventThresholdDistanceMet;
        /// <summary>
        /// The last observed position in the observer
        /// </summary>
        private GnssPosition _position;
        /// <summary>
        /// The time the trip is projected to occur
        /// </summary>
        private DateTime _projectedTrip;
        /// <summary>
        /// The projected cross track error from the <see cref="_projectedTripLine"/> line
        /// when the <see cref="_projectedTrip"/> occurs
        /// </summary>
        private double _projectedTripCrossTrackError;
        /// <summary>
        /// The distance to the projected <see cref="_projectedTrip"/> location
        /// </summary>
        private double _projectedTripDistance;

        private bool _projectedTripIsBoundary;
        /// <summary>
        /// The line (<see cref="_projectedTripPlot"/>) the <see cref="_projectedTripPoint" /> is beyond 
        /// </summary>
        private FieldLine _projectedTripLine;
        /// <summary>
        /// The <see cref="PlotPosition"/> the <see cref="_projectedTripLine"/> line crosses/goes beyond
        /// </summary>
        private PlotPosition _projectedTripPlot;
        /// <summary>
        /// The projected trip point (<see cref="Point2D"/>)
        /// </summary>
        private Point2D _projectedTripPoint;
        /// <summary>
        /// The <see cref="FieldRegion"/> the trip will occur in
        /// </summary>
        private FieldRegion _projectedTripRegion;
        /// <summary>
        /// The event that was suppressed because a plot entry was too close to the previous exiting event
        /// </summary>
        private ProjectedPlotEvent _suppressedPlotEntryEvent;
        /// <summary>
        /// The event that was suppressed because a plot exit was too close to the previous entering event
        /// </summary>
        private ProjectedPlotEvent _suppressedPlotExitEvent;

        private bool _tripThresholdDistanceMet;
        private bool _tripTrackingEnabled;
        /// <summary>
        /// The manual reset event that is used to cancel the trip
        /// in case the trip point is changed after the projected timer is set.
        /// </summary>
        private readonly ManualResetEvent _tripTimerCancelEvent = new(false);

        public FieldObserver(IGeoMapStorage storage, IPreciseTimerProvider timerProvider, IGnssPlugin plugin, ILogger<FieldObserver> logger, bool enableTripTracking = true, string observerName = null)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _timerProvider = timerProvider ?? throw new ArgumentNullException(nameof(timerProvider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _plugin = plugin ?? throw new ArgumentNullException(nameof(plugin));

            Name = observerName;

            // The timer is created stopped. It starts only when the first AdjustPositionChanged
            // handler is added.
            _adjustmentLoopTimer = timerProvider.CreatePrecisePeriodicTimer(AdjustmentLoopProc, TimeSpan.FromMilliseconds(AdjustmentFrequency));

            // This fixes the UTC time at which the timer provider's tick count was zero.
            // GetUtcDueTimeFromTicks uses it to turn future tick due times into UTC.
            _stopwatchStartTime = DateTime.UtcNow.Subtract(TimeSpan.FromSeconds((double)_timerProvider.Ticks / Stopwatch.Frequency));
            _plotTimer = _timerProvider.CreatePreciseOneShotTimer(HandlePlotTimer);
            _tripTimer = _timerProvider.CreatePreciseOneShotTimer(TripTimerProc);

            _plugin.GnssModule.GnssPositionReceived += OnPositionUpdate;
            TripTrackingEnabled = enableTripTracking;
        }

        public double ABProjectedBottomLeftLatitude => (double)ABProjectedBottomLeftLatitudeProperty.Value;

        public double ABProjectedBottomLeftLongitude => (double)ABProjectedBottomLeftLongitudeProperty.Value;

        /// <summary>
        /// The last field exit position raised by this observer
        /// </summary>
        public GnssPosition FieldExit { get; private set; }

        /// <summary>
        /// The human-readable name of this observer instance
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The best readjusted ab heading from the current <see cref="Heading"/>.
        /// </summary>
        private double AbHeading => GetBestVerticalAbBearing(LocalAbLine, Heading);

        /// <summary>
        /// The heading of the observer
        /// </summary>
        private double Heading => _plugin.GnssModule.ThresholdHeading;

        /// <summary>
        /// The first call builds FieldCreator and the geometry helper from stored map data. Later
        /// calls only replace the lines. Until the first call finishes, every position update is
        /// ignored.
        /// </summary>
        public async Task UpdateAbLines(FieldABLine[] abLines)
        {
            // Update the field creator if it has been instantiated
            if (FieldCreator is not null)
            {
                FieldCreator.UpdateAbLines(abLines);
                return;
            }

            var mapInfo = await _storage.GetMapInfo();
            var mapSize = mapInfo.MapSize;
            var plotDimensions = await _storage.GetPlotDimensions();

            FieldCreator = new FieldCreator(mapSize, plotDimensions, _plugin.GetStackedPlotInfo(), abLines);
            _geometryHelper = new FieldGeometryHelper(FieldCreator);
        }

        /// <summary>
        /// The spatial plot that is suspected to be occupied by the bottom center of the implement.
        /// </summary>
        public SpatialPlot EstimatedPlotPosition { get; private set; }

        /// <summary>
        /// Raised when the plugin resolves an event that
        /// can be used to adjustment beyond the distance threshold
        /// </summary>
        [Obsolete]
        public event EventHandler<FieldLocationEventArgs> AdjustPositionChanged
        {
            // The loop starts only when the first handler is added and stops when the last one is
            // removed. Starting and stopping run off the lock.
            add
            {
                lock (_adjustmentLoopLock)
                {
                    var startLoop = AdjustedPositionChanged is null;

                    AdjustedPositionChanged += value;

                    if (startLoop && AdjustedPositionChanged != null)
                    {
                        Task.Run(StartAdjustmentLoop).SafeFireAndForget();
                    }
                }
            }
            remove
            {
                lock (_adjustmentLoopLock)
                {
                    AdjustedPositionChanged -= value;

                    if (AdjustedPositionChanged is null)
                    {
                        Task.Run(StopAdjustmentLoop).SafeFireAndForget();
                    }
                }
            }
        }

        /// <summary>
        /// Raised when the field boundary has been entered
        /// </summary>
        public event EventHandler<FieldLocationEventArgs> FieldEntered;
        /// <summary>
        /// Raised when the field boundary has been exited
        /// </summary>
        public event EventHandler<FieldLocationEventArgs> FieldExited;

        /// <summary>
        /// Raised when the plugin's position, heading, and time is known
        /// </summary>
        public event EventHandler<GnssPositionReceivedEventArgs> PositionReceived;

        /// <summary>
        /// Raised when the last trip point changes
        /// </summary>
        public event EventHandler<GnssPosition> LastTripPointChanged;

        /// <summary>
        /// Raised when an entering event is triggered
        /// </summary>
        public event EventHandler<PlotEventArgs> PlotEntered;

        /// <summary>
        /// Raised when an exiting event is triggered
        /// </summary>
        public event EventHandler<PlotEventArgs> PlotExited;

        /// <summary>
        /// Raised as the forward offset is being computed
        /// </summary>
        public event EventHandler<AdditionalOffsetEventArgs> PreviewApplyForwardOffset;
        /// <summary>
        /// Raised as the left offset is being computed
        /// </summary>
        public event EventHandler<AdditionalOffsetEventArgs> PreviewApplyLeftOffset;

        /// <summary>
        /// Raised when this observer detects a trip event
        /// </summary>
        public event EventHandler<TripEventArgs> Trip;

        /// <summary>
        /// Raised when trip tracking is enabled or disabled
        /// </summary>
        public event EventHandler TripTrackingChanged;

        /// <summary>
        /// Gets the implement position that has been adjusted and interpolated
        /// based on the implement offsets and the <see cref="IGnssModule.CommunicationDelay"/> respectively
        /// </summary>
        public GnssPosition AdjustedPosition => InterpolatedPosition;

        /// <summary>
        /// The <see cref="SpatialPlot"/> the implement last entered.
        /// </summary>
        public SpatialPlot CurrentPlot { get; private set; }

        /// <summary>
        /// Gets the implement position that has been interpolated
        /// based on the <see cref="IGnssModule.CommunicationDelay"/>
        /// </summary>
        public GnssPosition InterpolatedPosition => GetInterpolatedPosition(_position);

        /// <summary>
        /// The distance in meters between the back projected trip point
        /// and the position that caused the trip.
        /// </summary>
        public double LastTripError { get; private set; }

        /// <summary>
        /// The last projected trip distance at the time the observer is still inside a field
        /// </summary>
        public GeoDistance DistanceToTrip => new(_projectedTripDistance);

        public FieldCreator FieldCreator { get; private set; }

        /// <summary>
        /// The last field entry raised by this observer
        /// </summary>
        public GnssPosition FieldEntry { get; private set; }

        public bool IsUsingOffsets
        {
            get
            {
                if (_plugin is IGnssAttachment att)
                {
                    return att.TripOrigin == TripOrigin.OffsetPosition;
                }
                return false;
            }
        }

        /// <summary>
        /// Last known trip point of this observer
        /// </summary>
        public GnssPosition LastTripPoint
        {
            get => _lastTripPoint;
            private set
            {
                _lastTripPoint = value;
                LastTripPointChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Before any region is entered, the first region's AB line is used. This throws if
        /// FieldCreator has not been built.
        /// </summary>
        public FieldABLine LocalAbLine => _lastRegion?.ABLine ?? FieldCreator.Regions[0].ABLine;

        /// <summary>
        /// Gets the margin of error computed from the <see cref="IGnssPlugin.Manager" />'s <see cref="IGnssManager.AverageSpeed"/>
        /// </summary>
        [Obsolete]
        public double MarginOfError
        {
            get
            {
                // Speed is clamped to at least 0.4 m/s, then given 0.02 and scaled by 0.03, with
                // the result kept between 0.01 and 1. For example, 2 m/s gives (2 + 0.02) * 0.03 =
                // 0.0606.
                var speed = _plugin.Manager.AverageSpeed.MetersPerSecond;

                if (speed < 0.4)
                {
                    speed = 0.4;
                }

                // MarginOfError
                speed += 0.02;
                var moe = speed * 0.03;
                if (moe > 1)
                {
                    moe = 1;
                }

                if (moe < 0.01)
                {
                    moe = 0.01;
                }

                return moe;
            }
        }

        public PlotDimension PlotDimensions => FieldCreator.PlotDimensions;

        public IMapProjectManager MapProject => _plugin.Services.GetRequiredService<IMapProjectManager>();

        /// <summary>
        /// Gets and sets whether trips and plot events are projected and raised.
        /// Disabling clears the projected trip and stops the pending timers.
        /// </summary>
        public bool TripTrackingEnabled
        {
            get => _tripTrackingEnabled;
            // Disabling stops both timers under the same lock order as ProcessPositionUpdate.
            // Queued plot events remain but are not scheduled again while disabled.
            set
            {
                _tripTrackingEnabled = value;
                if (!value)
                {
                    ClearProjectedTrip();
                    lock (_tripLock)
                    {
                        lock (_plotEventLock)
                        {
                            _tripTimer.Stop();
                            _plotTimer.Stop();
                        }
                    }
                }
                else
                {
                    lock (_tripLock)
                    {
                        lock (_plotEventLock)
                        {
                            if (Name is not null)
                            {
                                _logger.LogDebug("Trip tracking enabled on {0}", Name);
                            }
                        }
                    }
                }

                // Raise this event to notify UI to update
                RaiseTripTrackingChanged();
            }
        }

        /// <summary>
        /// The time duration when event should be entered in advance
        /// </summary>
        public TimeSpan EntryEventOffset { get; set; }

        /// <summary>
        /// The time duration when event should be exited in advance
        /// </summary>
        public TimeSpan ExitEventOffset { get; set; }

        public FieldRegion GetLastRegion()
        {
            return _lastRegion;
        }

        public void Dispose()
        {
            // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
        }

        /// <summary>
        /// Latitude property (decimal degrees)
        /// </summary>
        public DeviceProperty ABProjectedBottomLeftLatitudeProperty { get; private set; }

        /// <summary>
        /// Longitude property (decimal degrees)
        /// </summary>
        public DeviceProperty ABProjectedBottomLeftLongitudeProperty { get; private set; }

        public void RegisterDependencyProperties(GnssAttachment attachment)
        {
            _estimatedPlotProperty = attachment.RegisterDetachedProperty<SpatialPlot>(nameof(EstimatedPlotPosition), new(ELBELIA.Gnss.Plugin.Properties.Resources.EstimatedPlotPosition), new(new SpatialPlotFormatter(this))).AsDiagnostic(attachment.GnssModule.DiagnosticsPositionGroup).AsDependency((DeviceProperty)attachment.OffsetLongitudeDatasource);

            ABProjectedBottomLeftLatitudeProperty = attachment.RegisterDetachedProperty<double>(nameof(ABProjectedBottomLeftLatitude), new(ELBELIA.Gnss.Plugin.Properties.Resources.BottomLeftLatitude), new(new DecimalPropertyValueValidator(-90, 90, 9), new DecimalValueFormatter(12, 9))).AsDependency((DeviceProperty)attachment.OffsetLongitudeDatasource);

            ABProjectedBottomLeftLongitudeProperty = attachment.RegisterDetachedProperty<double>(nameof(ABProjectedBottomLeftLongitude), new(ELBELIA.Gnss.Plugin.Properties.Resources.BottomRightLongitude), new(new DecimalPropertyValueValidator(-180, 180, 9), new DecimalValueFormatter(12, 9))).AsDependency((DeviceProperty)attachment.OffsetLongitudeDatasource);
        }

        public void UnregisterDependencyProperties(GnssAttachment attachment)
        {
            attachment.UnregisterDiagnostic(_estimatedPlotProperty, attachment.GnssModule.DiagnosticsPositionGroup);

            var offsetProperty = (DeviceProperty)attachment.OffsetLongitudeDatasource;
            offsetProperty.UnregisterDependency(nameof(EstimatedPlotPosition));
            offsetProperty.UnregisterDependency(nameof(ABProjectedBottomLeftLatitude));
            offsetProperty.UnregisterDependency(nameof(ABProjectedBottomLeftLongitude));

            if (attachment.HasProperty(nameof(EstimatedPlotPosition)))
            {
                attachment.UnregisterProperty(nameof(EstimatedPlotPosition));
            }

            if (attachment.HasProperty(nameof(ABProjectedBottomLeftLatitude)))
            {
                attachment.UnregisterProperty(nameof(ABProjectedBottomLeftLatitude));
            }

            if (attachment.HasProperty(nameof(ABProjectedBottomLeftLongitude)))
            {
                attachment.UnregisterProperty(nameof(ABProjectedBottomLeftLongitude));
            }
        }

        /// <summary>
        /// Acquires an exclusive lock on shared data used by position updates, events, and timers
        /// </summary>
        public void Lock()
        {
            Monitor.Enter(_gate);
        }

        /// <summary>
        /// Unlocks the shared data.
        /// </summary>
        public void Unlock()
        {
            Monitor.Exit(_gate);
        }

        /// <summary>
        /// Carries the position forward along the heading by speed times the time since it was
        /// received plus the delay in ms. For example, 2 m/s, 150 ms old and a 50 ms delay gives
        /// 0.4 m. Positions without speed or receive time come back unchanged.
        /// </summary>
        public static GnssPosition GetInterpolatedPosition(GnssPosition position, double heading, double communicationDelay = 0, DateTime? now = null)
        {
            if (position is null || position.Speed is null || position.ReceiveTime is null)
            {
                return position;
            }

            if (position.ReceiveTime is null)
            {
                return position;
            }

            // Subtract the time it to received the position update
            var elapsedTime = now is not null ? position.GetElapsedTime((DateTime)now) : position.GetElapsedTime();
            elapsedTime += TimeSpan.FromMilliseconds(communicationDelay);

            var meters = position.Speed.Value.MetersPerSecond * elapsedTime.TotalSeconds;

            // Interpolate a new position
            var coordinate = GeoMath.GetDestinationCoordinate(position, heading, meters);

            coordinate.Speed = position.Speed;
            coordinate.TrueHeading = heading;
            coordinate.ReceiveTime = position.ReceiveTime?.Add(elapsedTime);
            return coordinate;
        }

        /// <summary>
        /// Returns the heading used for a fix. Above 0.5 mph the reported heading is trusted.
        /// Otherwise the threshold heading is preferred. With none of these, the bearing from the
        /// previous fix is used, or null when barely moving within 3 m.
        /// </summary>
        protected internal static double? GetHeading(GnssPosition current, GnssPosition previous, double? thresholdHeading = null)
        {
            // "null / last"
            if (current is null)
            {
                if (previous is not null && previous.Speed is not null && previous.Speed.Value.MilesPerHour > 0.5)
                {
                    return previous.TrueHeading;
                }

                return thresholdHeading;
            }

            // "current / last / null"
            if (current.TrueHeading is not null)
            {
                // current never stopped moving
                if (current.Speed is not null && current.Speed.Value.MilesPerHour > 0.5)
                {
                    return current.TrueHeading;
                }

                if (thresholdHeading is not null)
                {
                    return thresholdHeading;
                }

                return current.TrueHeading;
            }

            // "current / last"
            // there was a previous position to copy heading from.
            // and this new current has heading unknown
            if (previous is null || Equals(current, previous) || thresholdHeading is not null)
            {
                return thresholdHeading;
            }

            // if user has slowed to a stop heading will be bogus
            // just assume they have not moved
            if (current.Speed is not null &&
                current.Speed.Value.MilesPerHour <= 0.25 &&
                GeoMath.GetDistance(current, previous).Meters <= 3)
            {
                return null;
            }

            return GeoMath.GetBearing(previous, current);
        }

        /// <summary>
        /// A heading within 75 degrees of either AB direction snaps to that direction, so
        /// projections run parallel to the plot rows. Other headings are kept.
        /// </summary>
        private static double GetBestVerticalAbBearing(FieldABLine abLine, double heading)
        {
            // Adjust the heading based on the FieldAbLine
            if (GeoMath.AreWithinTolerance(heading, abLine.TopToBottomBearing, 75))
            {
                // Heading is going from Top To Bottom
                return abLine.TopToBottomBearing;
            }
            if (GeoMath.AreWithinTolerance(heading, abLine.BottomToTopBearing, 75))
            {
                // Heading is going from Bottom To Top
                return abLine.BottomToTopBearing;
            }
            return heading;
        }

        public GnssPosition GetInterpolatedPosition(GnssPosition position)
        {
            return GetInterpolatedPosition(position, Heading, _plugin.CommunicationDelay, _timerProvider.UtcNow);
        }

        public FieldRegion GetProjectedRegion()
        {
            return _projectedTripRegion ?? _lastRegion;
        }

        [DebuggerStepThrough]
        public void UpdatePosition(GnssPosition position)
        {
            ProcessPositionUpdate(position);
        }

        /// <summary>
        /// Disabling tracking first stops the timers and clears the projection. _disposed then
        /// makes later updates throw.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            TripTrackingEnabled = false;

            lock (_tripLock)
            {
                ClearTripTimer();

                if (_tripTimer.IsRunning)
                {
                    _tripTimer.Stop();
                }
            }

            _disposed = true;
            if (disposing)
            {
                _plugin.GnssModule.GnssPositionReceived -= OnPositionUpdate;
            }
        }

        /// <summary>
        /// Raises the <see cref="AdjustPositionChanged"/> event.
        /// </summary>
        /// <param name="e">Empty EventArgs</param>
        protected virtual void RaiseAdjustedPositionChanged(FieldLocationEventArgs e)
        {
            var handler = AdjustedPositionChanged;
            handler?.InvokeAsync(this, e).SafeFireAndForget();
        }

        /// <summary>
        /// Raises the <see cref="PositionReceived"/> event.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void RaisePositionReceived(GnssPositionReceivedEventArgs e)
        {
            PositionReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the <see cref="TripTrackingChanged"/> event.
        /// </summary>
        protected virtual void RaiseTripTrackingChanged()
        {
            TripTrackingChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised when the adjusted position property has changed.
        /// </summary>
        private event EventHandler<FieldLocationEventArgs> AdjustedPositionChanged;

        /// <summary>
        /// Time based adjustment loop
        /// </summary>
        /// <param name="e">Timer event arguments</param>
        private void AdjustmentLoopProc(TimerEventArgs e)
        {
            // Raise the adjusted position changed event
            RaiseAdjustedPositionChanged(new FieldLocationEventArgs(InterpolatedPosition,
                EstimatedPlotPosition, FieldCreator, _plugin as IGnssAttachment));
        }

        /// <summary>
        /// The offset is applied along the given heading. Time, speed and heading are copied from
        /// the source fix, so interpolation and due time math still hold for the new point.
        /// </summary>
        private GnssPosition ApplyTripOriginOffset(GnssPosition position, double heading)
        {
            var newPosition = GnssAttachment.ApplyOffset(position,
                GetLeftOffset(position, heading), GetForwardOffset(position, heading), default, heading);

            // Old compatible meta-data
            newPosition.ReceiveTime = position.ReceiveTime;
            newPosition.TimeStamp = position.TimeStamp;
            newPosition.Speed = position.Speed;
            newPosition.TrueHeading = position.TrueHeading;

            return newPosition;
        }

        /// <summary>
        /// Projects a field entry plot position <see cref="ProjectedPlotEvent"/> event
        /// </summary>
        /// <param name="position"><see cref="FieldObserver._position"/></param>
        /// <param name="lastPosition"><see cref="FieldObserver._lastPosition"/></param>
        /// <param name="spatialPlot">The <see cref="SpatialPlot"/> the <paramref name="position"/> is on</param>
        /// <param name="plot">The <see cref="PlotPosition"/> the <paramref name="position"/> is on</param>
        /// <returns> A new <see cref="ProjectedPlotEvent"/> object if an edge was found; otherwise <c>null</c></returns>
        private ProjectedPlotEvent BackProjectEntryEvent(GnssPosition position, GnssPosition lastPosition,
            SpatialPlot spatialPlot, PlotPosition plot)
        {
            // The crossing is searched on the segment from the last fix to this one. The due time
            // is the last fix time plus distance over speed, or null when speed is 0.001 m/s or
            // below.
            if (_geometryHelper.ComputeClosestPlotBoundaryIntersection(position, lastPosition, spatialPlot,
                out var entryPoint, out var line, out var edge))
            {
                var distanceToEntryPoint = lastPosition.DistanceTo(entryPoint).Meters;

                // Estimate when the event should be fired
                var dueTime = lastPosition.Speed is not null && lastPosition.ReceiveTime is not null && lastPosition.Speed.Value.MetersPerSecond > 0.001
                    ? lastPosition.ReceiveTime.Value.AddSeconds(distanceToEntryPoint / lastPosition.Speed.Value.MetersPerSecond)
                    : (DateTime?)null;

                var projectedHit = new GnssPosition(entryPoint.Y, entryPoint.X, 0)
                {
                    ReceiveTime = dueTime,
                    Speed = lastPosition.Speed
                };

                // long.MaxValue marks an event with no tick due time. Its time comes from the
                // projected position instead.
                return new ProjectedPlotEvent(long.MaxValue, edge, PlotEventType.PlotEntry, line, plot, 0, projectedHit);
            }

            _logger.LogDebug("No edge found between current and previous position. Unable to project plot entry position. Position: {0}. LastPosition: {1}. SpatialPlot: {2}", position, lastPosition, spatialPlot);
            return null;
        }

        private ProjectedPlotEvent BackProjectExitEvent(GnssPosition position, GnssPosition lastPosition,
            PlotPosition lastEventPlot)
        {
            if (_geometryHelper.ComputeClosestPlotBoundaryIntersection(position, lastPosition, FieldCreator.GetSpatialPlot(lastEventPlot),
                out var exitPoint, out var line, out var edge))
            {
                var distanceToExitPoint = lastPosition.DistanceTo(exitPoint).Meters;

                // Estimate when the event should be fired
                var dueTime = lastPosition.Speed is not null && lastPosition.ReceiveTime is not null && lastPosition.Speed.Value.MetersPerSecond > 0.001
                    ? lastPosition.ReceiveTime.Value.AddSeconds(distanceToExitPoint / lastPosition.Speed.Value.MetersPerSecond)
                    : (DateTime?)null;

                var projectedHit = new GnssPosition(exitPoint.Y, exitPoint.X, 0)
                {
                    ReceiveTime = dueTime,
                    Speed = lastPosition.Speed
                };
                return new ProjectedPlotEvent(long.MaxValue, edge, PlotEventType.PlotExit, line, lastEventPlot, 0, projectedHit);
            }
            _logger.LogDebug("No edge found between current and previous position. Unable to project plot exit position. Position: {0}. LastPosition: {1}. LastEventPlot: {2}", position, lastPosition, lastEventPlot);
            return null;
        }

        private void ClearProjectedPlotEvents()
        {
            lock (_plotEventLock)
            {
                _projectedPlotEvents.Clear();
            }
        }

        private void ClearProjectedTrip()
        {
            _projectedTripLine = null;
            _projectedTripPlot = null;
            _projectedTripPoint = null;
            _projectedTripRegion = null;
            ClearTripTimer();
        }

        private void ClearTripTimer()
        {
            lock (_tripLock)
            {
                _tripTimerCancelEvent.Set();
                _tripTimer.Stop();
            }
        }

        private FieldLocationEventArgs CreateFieldEntryEventArgs(GnssPosition position, ProjectedPlotEvent projectedPlotEvent)
        {
            return new FieldLocationEventArgs(position, null, FieldCreator, _plugin as IGnssAttachment);
        }

        private FieldLocationEventArgs CreateFieldExitEventArgs(GnssPosition position, ProjectedPlotEvent projectedPlotEvent)
        {
            return new FieldLocationEventArgs(position, null, FieldCreator, _plugin as IGnssAttachment);
        }

        private PlotEventArgs CreatePlotEntryEventArgs(GnssPosition position, ProjectedPlotEvent projectedPlotEvent)
        {
            return new PlotEventArgs(position, FieldCreator.GetSpatialPlot(projectedPlotEvent.Plot),
                FieldCreator, _plugin as IGnssAttachment, projectedPlotEvent.Edge, PlotEventType.PlotEntry);
        }

        private PlotEventArgs CreatePlotExitEventArgs(GnssPosition position, ProjectedPlotEvent projectedPlotEvent)
        {
            return new PlotEventArgs(position, FieldCreator.GetSpatialPlot(projectedPlotEvent.Plot), FieldCreator.GetSpatialPlotFromPoint(position),
                null, FieldCreator, _plugin as IGnssAttachment, projectedPlotEvent.Edge, PlotEventType.PlotExit);
        }

        private void DispatchOffsetEvent(GnssPosition position, ProjectedPlotEvent projectedPlotEvent)
        {
            switch (projectedPlotEvent.EventType)
            {
                case PlotEventType.PlotEntry:
                    projectedPlotEvent.OffsetEvents.SignalEarlyPlotEntered(CreatePlotEntryEventArgs(position, projectedPlotEvent));
                    break;
                case PlotEventType.PlotExit:
                    projectedPlotEvent.OffsetEvents.SignalEarlyPlotExited(CreatePlotExitEventArgs(position, projectedPlotEvent));
                    break;
                case PlotEventType.FieldEntry:
                    projectedPlotEvent.OffsetEvents.SignalEarlyFieldEntered(CreateFieldEntryEventArgs(position, projectedPlotEvent));
                    break;
                case PlotEventType.FieldExit:
                    projectedPlotEvent.OffsetEvents.SignalEarlyFieldExited(CreateFieldExitEventArgs(position, null));
                    break;
                default:
                    throw new ArgumentOutOfRangeException();

            }
        }
        /// <summary>
        /// Row or range zero marks a spot that holds no plot.
        /// </summary>
        private bool FieldCanContainPlot(PlotPosition plot)
        {
            return plot != null && plot.Row != 0 && plot.Range != 0;
        }

        private UnitValue GetForwardOffset(GnssPosition position, double heading)
        {
            // A plugin that is not an attachment gives origin 0, which throws unless 0 matches a
            // named origin.
            var tripOrigin = _plugin is IGnssAttachment att ? att.TripOrigin : 0;
            UnitValue offset = tripOrigin switch
            {
                TripOrigin.AntennaPosition => new(0, Unit.Meter),
                TripOrigin.OffsetPosition => _plugin.Manager.LengthOffsetProperty?.UnitValue.ConvertTo(Unit.Meter) ?? new(0, Unit.Meter),
                _ => throw new InvalidOperationException("Unknown trip origin type."),
            };
            // A handler may replace the offset. Only the NewOffset of the last args is used.
            if (PreviewApplyForwardOffset is EventHandler<AdditionalOffsetEventArgs> e)
            {
                var args = new AdditionalOffsetEventArgs(offset, position, heading);
                e(this, args);
                return args.NewOffset;
            }
            return offset;
        }

        private UnitValue GetLeftOffset(GnssPosition position, double heading)
        {
            var tripOrigin = _plugin is IGnssAttachment att ? att.TripOrigin : 0;
            UnitValue offset = tripOrigin switch
            {
                TripOrigin.AntennaPosition => new(0, Unit.Meter),
                TripOrigin.OffsetPosition => _plugin.Manager.CenterWidthOffsetProperty?.UnitValue.ConvertTo(Unit.Meter) ?? new(0, Unit.Meter),
                _ => throw new InvalidOperationException("Unknown trip origin type."),
            };
            if (PreviewApplyLeftOffset is EventHandler<AdditionalOffsetEventArgs> e)
            {
                var args = new AdditionalOffsetEventArgs(offset, position, heading);
                e(this, args);
                return args.NewOffset;
            }
            return offset;
        }

        /// <summary>
        /// Converts a tick due time to UTC using the start time fixed in the constructor. For
        /// example, Frequency 10,000,000 and 25,000,000 ticks gives start + 2.5 s.
        /// </summary>
        private DateTime GetUtcDueTimeFromTicks(long dueTime)
        {
            return _stopwatchStartTime.AddSeconds((double)dueTime / Stopwatch.Frequency);
        }

        private void HandlePlotChangeFromPositionUpdate(GnssPosition position, PlotPosition plot,
            SpatialPlot spatialPlot)
        {
            ProjectedPlotEvent backProjected;
            // An exit is back projected only when the last event plot was not already exited. A
            // shared edge between the old and new plot overrides the projected edge, because it is
            // exact.
            if (_lastEventPlot is not null
                && _lastPosition is not null)
            {
                // See if exiting event was handled from whatever side we came from
                var exiting = _lastPlotExited.plot is null || _lastPlotExited.plot != _lastEventPlot;

                if (exiting)
                {
                    // Look behind ourselves for the exit edge
                    backProjected = BackProjectExitEvent(position, _lastPosition, _lastEventPlot);
                    var computedEdge = FieldGeometryHelper.GetSharedEdge(_lastEventPlot, plot);

                    if (backProjected is not null
                        && computedEdge is not null
                        && computedEdge != backProjected.Edge)
                    {
                        _logger.LogWarning("EXIT edge probably should be {0} instead of the back projected {1} on plot {2}",
                            computedEdge, backProjected.Edge, plot);

                        // Choose the more accurate edge
                        backProjected = new ProjectedPlotEvent(backProjected.DueTime, computedEdge.Value,
                            backProjected.EventType, backProjected.Line,
                            backProjected.Plot, backProjected.ProjectedCrossTrackError,
                            backProjected.ProjectedPosition, backProjected.OffsetEvents);
                    }

                    if (backProjected is null)
                    {
                        _logger.LogWarning($"Failed to determine exit point for {_lastEventPlot} when entering {plot}."
                            + $" Spatial plot: {spatialPlot}. Position: {position} LastPosition: {_lastPosition}"
                            + $" Heading: {Heading:N1} ABHeading: {AbHeading:N1}");

                        if (computedEdge is null)
                        {
                            if (plot is null)
                            {
                                // Allow implements to leave nothing but sprue with a heading closer to AB Heading.
                                var angle = position.TrueHeading ?? Heading;
                                // With no new plot and no shared edge, the edge is guessed from
                                // the heading: within 90 degrees of bottom-to-top means Top.
                                computedEdge = GeoMath.AreWithinTolerance(angle, _lastRegion?.ABLine?.BottomToTopBearing ?? 0, 90) ? Edge.Top : Edge.Bottom;
                                _logger.LogWarning("Failed to project exit edge, but we are in an alley, heading {0:N1} so we assume the edge is {1}", angle, computedEdge);
                            }
                            else
                            {
                                _logger.LogError("Failed to determine shared plot edge for {0} and {1}", _lastEventPlot, plot);
                            }
                        }

                        // Exit and enter plot at the current point
                        HandlePlotEvent(position, new ProjectedPlotEvent(long.MaxValue, computedEdge ?? Edge.Center, PlotEventType.PlotExit, null, _lastEventPlot, 0, position));
                    }
                    else if (HandlePlotEvent(backProjected.ProjectedPosition, backProjected))
                    {
                        _logger.LogDebug("Plot exit fired from position update.");
                    }
                }
            }

            // Entering event
            if (plot is not null && _lastPosition is not null)
            {
                // Entering event was not yet handled
                var entering = _lastPlotEntered.plot is null || _lastPlotEntered.plot != plot;

                if (entering)
                {
                    // Back project plot entrance from hit edge, close edge, and far edge
                    backProjected = BackProjectEntryEvent(position, _lastPosition, spatialPlot, plot);
                    var lastEventEdge = FieldGeometryHelper.GetSharedEdge(plot, _lastEventPlot);
                    // Center and All are not real edges, so they never override the projected
                    // entry edge.
                    if (backProjected is not null && lastEventEdge is not null && lastEventEdge != Edge.Center && lastEventEdge != Edge.All && lastEventEdge != backProjected.Edge)
                    {
                        _logger.LogWarning("ENTRY edge probably should be {0} instead of the back projected {1} on plot {2}",
                            lastEventEdge, backProjected.Edge, plot);

                        // Choose the more accurate edge
                        backProjected = new ProjectedPlotEvent(backProjected.DueTime, lastEventEdge.Value,
                            backProjected.EventType, backProjected.Line,
                            backProjected.Plot, backProjected.ProjectedCrossTrackError,
                            backProjected.ProjectedPosition, backProjected.OffsetEvents);
                    }

                    if (backProjected is null)
                    {
                        _logger.LogError(
                            "Failed to determine entry point for {0} at spatial plot {1}  Position: {2} LastPosition: {3} Heading: {4:N1} ABHeading: {5:N1}",
                            plot, spatialPlot, position, _lastPosition, Heading, AbHeading);

                        if (lastEventEdge is null)
                        {
                            _logger.LogError("Failed to determine shared plot edge for {0} and {1}",
                                _lastEventPlot, plot);
                        }

                        // Exit and enter plot at the current point
                        HandlePlotEvent(position, new ProjectedPlotEvent(long.MaxValue, lastEventEdge ?? (Equals(AbHeading, LocalAbLine?.TopToBottomBearing) ? Edge.Top : Edge.Bottom), PlotEventType.PlotEntry, null, plot, 0, position));
                    }
                    else if (HandlePlotEvent(backProjected.ProjectedPosition, backProjected))
                    {
                        _logger.LogDebug("Plot entry fired from position update.");
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the event is consumed: fired, a non-edge event, or a field region
        /// change. Returns false when it was dispatched as an offset event, suppressed, or ignored,
        /// so the caller only logs the outcome.
        /// </summary>
        private bool HandlePlotEvent(GnssPosition position, ProjectedPlotEvent projectedPlotEvent)
        {
            // Offset events are only signaled early
            if (projectedPlotEvent.OffsetEvents is not null)
            {
                DispatchOffsetEvent(position, projectedPlotEvent);
                return false;
            }

            // Figure out if we can raise an event based on the data we have
            bool samePlot = projectedPlotEvent.Plot == (projectedPlotEvent.EventType == PlotEventType.PlotEntry
                ? _lastPlotEntered.plot
                : _lastPlotExited.plot);
            bool handleable = ShouldHandlePlotEvent(projectedPlotEvent);

            // Do not fire exit and enter for the same plot with a different edge should be debounced to suppress the second edge
            if (projectedPlotEvent.EventType == PlotEventType.PlotEntry && _suppressedPlotEntryEvent is not null)
            {
                if (_suppressedPlotEntryEvent.Plot == projectedPlotEvent.Plot
                    && _suppressedPlotEntryEvent.Edge != projectedPlotEvent.Edge
                    && !handleable)
                {
                    handleable = true;
                    _logger.LogWarning("Firing suppressed entry event to {0} because the edge changed from {1} to {2}",
                        projectedPlotEvent.Plot, _suppressedPlotEntryEvent.Edge, projectedPlotEvent.Edge);
                }
                else if (_suppressedPlotEntryEvent.Plot != projectedPlotEvent.Plot)
                {
                    // Marking the event as not for the same plot makes it replace the suppressed
                    // one below instead of being dropped as a duplicate.
                    samePlot = false;
                    _logger.LogDebug("The suppressed plot entry {0} is different from the current {1}",
                        _suppressedPlotEntryEvent, projectedPlotEvent);
                }
                else
                {
                    _logger.LogDebug("There is a suppressed plot entry for {0} and we are now entering {1} {2}",
                        _suppressedPlotEntryEvent.Plot, projectedPlotEvent.Plot, projectedPlotEvent.Edge);
                }
            }
            else if (projectedPlotEvent.EventType == PlotEventType.PlotExit && _suppressedPlotExitEvent is not null)
            {
                if (_suppressedPlotExitEvent.Plot == projectedPlotEvent.Plot
                    && _suppressedPlotExitEvent.Edge != projectedPlotEvent.Edge
                    && !handleable)
                {
                    handleable = true;
                    _logger.LogWarning("Firing suppressed exit event to {0} because the edge changed from {1} to {2}",
                        projectedPlotEvent.Plot, _suppressedPlotExitEvent.Edge, projectedPlotEvent.Edge);
                }
                else if (_suppressedPlotExitEvent.Plot != projectedPlotEvent.Plot)
                {
                    samePlot = false;
                    _logger.LogDebug("The suppressed plot exit {0} is different from the current {1}",
                        _suppressedPlotExitEvent, projectedPlotEvent);
                }
                else
                {
                    _logger.LogDebug("There is a suppressed plot exit for {0} and we are now exiting {1} {2}",
                        _suppressedPlotExitEvent.Plot, projectedPlotEvent.Plot, projectedPlotEvent.Edge);
                }
            }

            _logger.LogDebug("{Edge} {EventType} {Plot} handle: {Handle} isSamePlot: {IsSamePlot} Offset: {Offset} last: {LastEventType} {LastEventPlot} {LastEdge}",
                projectedPlotEvent.Edge, projectedPlotEvent.EventType, projectedPlotEvent.Plot, handleable, samePlot, projectedPlotEvent.OffsetEvents is not null, _lastPlotEventType, _lastEventPlot, _lastPlotEventEdge);

            // Cannot handle non-edge events
            if (projectedPlotEvent.Edge is Edge.All or Edge.Center)
            {
                return true;
            }

            switch (projectedPlotEvent.EventType)
            {
                case PlotEventType.PlotEntry:
                    if (handleable)
                    {
                        // A pending exit is fired before the new entry, so listeners always see
                        // the exit before the entry.
                        if (_suppressedPlotExitEvent is not null)
                        {
                            _logger.LogDebug("Firing suppressed exit event for {0} {1}",
                                _suppressedPlotExitEvent.Plot, _suppressedPlotExitEvent.Edge);
                            HandlePlotEventRaw(_suppressedPlotExitEvent.ProjectedPosition, _suppressedPlotExitEvent);
                        }

                        HandlePlotEventRaw(position, projectedPlotEvent);
                    }
                    else if (!samePlot)
                    {
                        if (_suppressedPlotEntryEvent is not null)
                        {
                            if (_suppressedPlotEntryEvent.Plot != projectedPlotEvent.Plot
                                || _suppressedPlotEntryEvent.Edge != projectedPlotEvent.Edge)
                            {
                                _logger.LogWarning("Changing suppressed entry event from {0} {1} to {2} {3}", _suppressedPlotEntryEvent.Plot, _suppressedPlotEntryEvent.Edge, projectedPlotEvent.Plot, projectedPlotEvent.Edge);
                            }
                        }

                        _logger.LogDebug($"Suppressing event ({projectedPlotEvent.EventType})."
                            + $" Plot: {projectedPlotEvent.Plot}. Edge: {projectedPlotEvent.Edge}." +
                            $" Position: {position}. Offset: {projectedPlotEvent.OffsetEvents is not null}");

                        // The suppressed event keeps the position where it was seen, so firing it
                        // later reports that spot and not the later fix.
                        projectedPlotEvent.ProjectedPosition = position;
                        _suppressedPlotEntryEvent = projectedPlotEvent;
                    }
                    else
                    {
                        _logger.LogDebug("Ignoring duplicate event ({0}). Plot: {1}. Edge: {2}. Position: {3}.  Offset: {4}", projectedPlotEvent.EventType, projectedPlotEvent.Plot, projectedPlotEvent.Edge, position, projectedPlotEvent.OffsetEvents is not null);
                    }
                    break;
                case PlotEventType.PlotExit:
                    if (handleable)
                    {
                        if (_suppressedPlotEntryEvent is not null)
                        {
                            _logger.LogDebug("Firing suppressed entry event {0} {1}",
                                _suppressedPlotEntryEvent.Plot, _suppressedPlotEntryEvent.Edge);
                            HandlePlotEventRaw(_suppressedPlotEntryEvent.ProjectedPosition, _suppressedPlotEntryEvent);
                        }

                        HandlePlotEventRaw(position, projectedPlotEvent);
                    }
                    else if (!samePlot)
                    {
                        if (_suppressedPlotExitEvent is not null)
                        {
                            if (_suppressedPlotExitEvent.Plot != projectedPlotEvent.Plot
                                || _suppressedPlotExitEvent.Edge != projectedPlotEvent.Edge)
                            {
                                _logger.LogWarning("Changing suppressed exit event from {0} {1} to {2} {3}",
                                    _suppressedPlotExitEvent.Plot, _suppressedPlotExitEvent.Edge, projectedPlotEvent.Plot,
                                    projectedPlotEvent.Edge);
                            }
                        }
                        _logger.LogDebug($"Suppressing event ({projectedPlotEvent.EventType})."
                            + $" Plot: {projectedPlotEvent.Plot}. Edge: {projectedPlotEvent.Edge}."
                            + $" Position: {position}.  Offset: {projectedPlotEvent.OffsetEvents is not null}");

                        projectedPlotEvent.ProjectedPosition = position;
                        _suppressedPlotExitEvent = projectedPlotEvent;
                    }
                    else
                    {
                        _logger.LogDebug($"Ignoring duplicate event ({projectedPlotEvent.EventType})."
                            + $" Plot: {projectedPlotEvent.Plot}."
                            + $" Edge: {projectedPlotEvent.Edge}. Position: {position}."
                            + $"  Offset: {projectedPlotEvent.OffsetEvents is not null}");
                    }
                    break;
                case PlotEventType.FieldEntry:
                case PlotEventType.FieldExit:
                    var currRegion = FieldCreator.GetRegionFromPoint(position);
                    // Field events only act when the region at the hit point differs from
                    // _lastRegion. HandleRegionChange still applies the field debounce, so a
                    // projected boundary hit may raise nothing.
                    if (currRegion != _lastRegion && _lastPosition is not null)
                    {
                        // We do not simply fire an event here because we have to check the complement projected region also
                        _logger.LogDebug("Timer field region changed");
                        var plot = projectedPlotEvent.Plot as SpatialPlot;
                        var (isEntered, isExited) = HandleRegionChange(currRegion, _lastRegion, plot, position, _lastPosition);
                        if (isExited)
                        {
                            if (_lastRegion is not null)
                            {
                                _lastRegion = null;
                            }
                            else
                            {
                                _logger.LogWarning("Field region was already null when exited fired from timer");
                            }

                            _logger.LogDebug("Field exit fired from timer");
                        }

                        if (isEntered)
                        {
                            if (_lastRegion is not null)
                            {
                                _logger.LogDebug("Field region changed while in an existing region");
                            }

                            _lastRegion = currRegion;
                            _logger.LogDebug("Field entry fired from timer");

                        }
                        return isEntered || isExited;
                    }
                    _logger.LogDebug("{0} was handled previously. Field region did not change", projectedPlotEvent);
                    return false;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            // Reached for plot entry and exit: true only when the event was fired immediately.
            return handleable;
        }

        private void HandlePlotEventRaw(GnssPosition position, ProjectedPlotEvent projectedPlotEvent)
        {
            // The event time is taken from the position if it has one, else from the queued tick
            // due time, else from now. long.MaxValue marks an event with no computed due time.
            var utcRealTime =
                position.ReceiveTime
                ?? (projectedPlotEvent.DueTime != long.MaxValue
                    ? GetUtcDueTimeFromTicks(projectedPlotEvent.DueTime)
                    : _timerProvider.UtcNow);

            position.ReceiveTime = utcRealTime;
            switch (projectedPlotEvent.EventType)
            {
                case PlotEventType.PlotEntry:
                    PlotEntered?.Invoke(this, CreatePlotEntryEventArgs(position, projectedPlotEvent));
                    // These are the last entry and exit actually raised, not projected ones.
                    // HandlePlotEvent compares against them to drop duplicates.
                    _lastPlotEntered = (projectedPlotEvent.Plot, projectedPlotEvent.Edge); // This should not debounce
                    CurrentPlot = FieldCreator[projectedPlotEvent.Plot];
                    _logger.LogDebug("{FieldObserver} Plot entered: {Plot} from {Edge} travelling {Heading:N1}°. " +
                        "Position: {Position}. ABHeading: {AbHeading:N1} Speed: {Speed}",
                        Name, projectedPlotEvent.Plot, projectedPlotEvent.Edge, Heading, position, AbHeading, position.Speed.HasValue ? position.Speed.Value.ToString() : null);
                    break;
                case PlotEventType.PlotExit:
                    PlotExited?.Invoke(this, CreatePlotExitEventArgs(position, projectedPlotEvent));
                    _lastPlotExited = (projectedPlotEvent.Plot, projectedPlotEvent.Edge); // This should not debounce
                    CurrentPlot = null;
                    _logger.LogDebug("{FieldObserver} Plot exited: {Plot} from {Edge} travelling {Heading:N1}°. " +
                                     "Position: {Position}. ABHeading: {AbHeading:N1} Speed: {Speed}",
                        Name, projectedPlotEvent.Plot, projectedPlotEvent.Edge, Heading, position, AbHeading, position.Speed.HasValue ? position.Speed.Value.ToString() : null);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Reset the last plot event properties
            _lastEventPlot = projectedPlotEvent.Plot;
            _lastPlotEventEdge = projectedPlotEvent.Edge;
            _lastPlotEventLocation = position;
            _lastPlotEventType = projectedPlotEvent.EventType;
            // Any raised plot event clears all suppressed events and requires the implement to
            // travel TripThresholdDistance again before the same edge can fire once more.
            _plotEventThresholdDistanceMet = false;

            if (_suppressedPlotEntryEvent is not null)
            {
                _logger.LogDebug(
                    "Discarding suppressed entry event {0} {1} because {2} {3} {4} overrode it",
                    _suppressedPlotEntryEvent.Plot, _suppressedPlotEntryEvent.Edge, projectedPlotEvent.EventType,
                        projectedPlotEvent.Plot, projectedPlotEvent.Edge);
            }

            _suppressedPlotEntryEvent = null;

            if (_suppressedPlotExitEvent is not null)
            {
                _logger.LogDebug(
                    "Discarding suppressed exit event {0} {1} because {2} {3} {4} overrode it",
                    _suppressedPlotExitEvent.Plot, _suppressedPlotExitEvent.Edge,
                        projectedPlotEvent.EventType, projectedPlotEvent.Plot, projectedPlotEvent.Edge);
            }

            _suppressedPlotExitEvent = null;
        }

        /// <summary>
        /// Runs on the plot timer. Events at the head of the queue that are past due or within 1 ms
        /// are handled and dequeued in order. It stops at the first event that is not yet due, or
        /// one with no due time.
        /// </summary>
        private void HandlePlotTimer(TimerEventArgs e)
        {
            lock (_plotEventLock)
            {
                var numberPastDue = 0;
                while (_projectedPlotEvents.Count > 0)
                {
                    var plotEvent = _projectedPlotEvents.Peek();
                    long now = _timerProvider.Ticks;
                    if (plotEvent.DueTime != long.MaxValue)
                    {
                        // Stopwatch.Frequency / 1000 is the number of ticks in one millisecond.
                        if (now > plotEvent.DueTime || Math.Abs(now - plotEvent.DueTime) < Stopwatch.Frequency * 1.0 / 1000)
                        {
                            var msg = $"DUE: {(plotEvent.OffsetEvents is null ? string.Empty : "offset ")}{plotEvent.Edge} {plotEvent.EventType} {plotEvent.Plot}";
                            _logger.LogDebug(msg);

                            if (HandlePlotEvent(plotEvent.ProjectedPosition, plotEvent))
                            {
                                // Fired the head off the queue
                                _logger.LogDebug("Plot event {0} {1} {2} fired from timer", plotEvent.EventType, plotEvent.Plot, plotEvent.Edge);
                            }
                            else
                            {
                                _logger.LogDebug($"Dequeuing past due {plotEvent.EventType} {(plotEvent.OffsetEvents is not null ? plotEvent.OffsetEvents.OffsetName : string.Empty)} event for plot {plotEvent.Plot} edge: {plotEvent.Edge}");
                            }
                            _projectedPlotEvents.Dequeue();
                            numberPastDue++;
                            continue;
                        }
                    }

                    // The head off the queue is not past due yet
                    if (numberPastDue > 0)
                    {
                        var msg = $"NEXT:{(plotEvent.OffsetEvents == null ? string.Empty : " offset")} {plotEvent.Edge} {plotEvent.EventType} {plotEvent.Plot} {plotEvent.OffsetEvents?.EntryOffset}";
                        _logger.LogDebug(msg);
                    }
                    break;
                }

                // The next timer is set from the earliest due time in the whole queue, not from
                // the head. On equal times the higher event type comes first.
                ProjectedPlotEvent next = _projectedPlotEvents.Count > 0 ? _projectedPlotEvents.OrderBy(n => n.DueTime).ThenByDescending(t => t.EventType).First() : null;
                if (numberPastDue > 0)
                {
                    _logger.LogDebug("Fired {0} events when plot timer expired.", numberPastDue);
                }
                // Schedule the head off the queue
                if (next is not null && next.DueTime != long.MaxValue)
                {
                    // Ticks are turned into seconds and clamped at zero, so a time already passed
                    // starts the timer at once.
                    var dueTime = Math.Max(0.0, (next.DueTime - _timerProvider.Ticks) / (double)Stopwatch.Frequency);
                    var msg = $"NEXT DUE: {dueTime:N3} s {next.Plot} {next.Edge} {next.EventType} Offset: {next.OffsetEvents is not null}. Remaining: {_projectedPlotEvents.Count} Speed: {_plugin.GnssModule.Speed:N2} m/s";
                    _logger.LogDebug(msg);

                    // Assume if plot is wrong that an adjacent spatialPlot event occurred between now and the scheduled time
                    SetPlotEventTimer(dueTime);
                }
            }
        }

        /// <summary>
        /// Raises at most one of FieldEntered or FieldExited and reports which one fired. Both stay
        /// false when the regions match or both are non-null.
        /// </summary>
        private (bool isEntered, bool isExited) HandleRegionChange(FieldRegion newRegion, FieldRegion oldRegion,
            SpatialPlot spatialPlot, GnssPosition position, GnssPosition lastPosition)
        {
            bool isEntered = false;
            bool isExited = false;

            // Technically this is also an entering scenario
            if (newRegion is not null && oldRegion is null)
            {
                // An entry is placed where the heading from the last fix first crosses the new
                // region boundary. If no crossing is found, the current position is used.
                var bearing = GeoMath.GetBearing(lastPosition, position);
                var interceptions = _geometryHelper.TestProjectedPositionIntersectsRegionBoundary(
                    lastPosition, bearing, newRegion);

                var edgeBoundaryIntersection = interceptions
                    .OrderBy(h => h.hit.DistanceTo(lastPosition).Meters)
                    .FirstOrDefault();

                if (edgeBoundaryIntersection.Equals(default))
                {
                    _logger.LogDebug("Failed to project region entry onto field boundary.");
                }

                var intersection = !edgeBoundaryIntersection.Equals(default) ? new GnssPosition(edgeBoundaryIntersection.hit.Y, edgeBoundaryIntersection.hit.X) : new GnssPosition(position);
                intersection.ReceiveTime = _timerProvider.UtcNow;

                // An entry within 1 m of the last field exit is dropped unless TripThresholdTime
                // (2 s) has passed since that exit.
                if (MeetsDebounceCriteria(FieldExit, intersection))
                {
                    FieldEntered?.Invoke(this, new FieldLocationEventArgs(intersection, spatialPlot,
                        FieldCreator, _plugin as IGnssAttachment));
                    FieldEntry = intersection;
                    _logger.LogDebug($"RAW field entered: {intersection}. {Name}");
                    isEntered = true;
                }
                else
                {
                    _logger.LogDebug($"Ignored field enter");
                }
            }
            else if (newRegion is null && oldRegion is not null)
            {
                var bearing = GeoMath.GetBearing(lastPosition, position);
                // An exit is found by casting backwards, at bearing plus 180 from the current fix,
                // onto the old region boundary. The crossing nearest the last fix is taken.
                var interceptions = _geometryHelper.TestProjectedPositionIntersectsRegionBoundary(
                    position, bearing + 180, oldRegion);

                var edgeBoundaryIntersection = interceptions
                    .OrderBy(h => h.hit.DistanceTo(lastPosition).Meters)
                    .FirstOrDefault();

                if (edgeBoundaryIntersection.Equals(default))
                {
                    _logger.LogDebug("Failed to project region exit onto field boundary.");
                }

                var intersection = !edgeBoundaryIntersection.Equals(default) ? new GnssPosition(edgeBoundaryIntersection.hit.Y, edgeBoundaryIntersection.hit.X) : new GnssPosition(position);
                intersection.ReceiveTime = _timerProvider.UtcNow;

                // An exit is debounced against the last entry, or, when no entry was ever raised,
                // against the last exit.
                if (MeetsDebounceCriteria(FieldEntry ?? FieldExit, intersection))
                {
                    // FieldExit is stored before handlers run, so they see it already updated.
                    // FieldEntry above is set only after its handlers run.
                    FieldExit = intersection;
                    FieldExited?.Invoke(this, new FieldLocationEventArgs(intersection, spatialPlot,
                        FieldCreator, _plugin as IGnssAttachment));
                    _logger.LogDebug($"RAW field exited: {intersection}.");
                    isExited = true;
                }
                else
                {
                    _logger.LogDebug($"Ignored field exit");
                }
            }
            return (isEntered, isExited);
        }

        /// <summary>
        /// A trip is dropped unless the implement has moved at least TripThresholdDistance (1 m)
        /// from the last trip point. After a trip, the flag and the projection are cleared, so one
        /// line trips once.
        /// </summary>
        private void HandleTrip(Point2D tripPoint, FieldRegion region, PlotPosition plot, bool isBoundary, DateTime utcTime)
        {
            if (!TripTrackingEnabled)
            {
                return;
            }
            if (!_tripThresholdDistanceMet)
            {
                _logger.LogDebug("Trip ({0}) suppressed due to not meeting minimum distance threshold.", tripPoint);
                return;
            }

            var spatialPlot = region.GetSpatialPlot(plot);
            LastTripPoint = new GnssPosition(tripPoint.Y, tripPoint.X);
            Trip?.Invoke(this, new TripEventArgs(new GnssPosition(utcTime, tripPoint.Y, tripPoint.X), spatialPlot, FieldCreator, _plugin as IGnssAttachment, isBoundary));
            _logger.LogDebug("{0} Tripped: {1} travelling {2}° at {3:N2} m/s", Name, LastTripPoint, Heading, _plugin.GnssModule.Speed);

            _tripThresholdDistanceMet = false;
            ClearProjectedTrip();
        }

        /// <summary>
        /// A hit farther than 1 m from the last event always passes. A closer hit passes only once
        /// TripThresholdTime has passed since that event. A last event with no time counts as zero
        /// elapsed, so the close hit is rejected.
        /// </summary>
        private bool MeetsDebounceCriteria(GnssPosition lastEventPosition, GnssPosition hitPosition)
        {
            if (lastEventPosition is null)
            {
                _logger.LogDebug("No previous event position. Hit will be considered valid");
                return true;
            }

            var currentDistanceMeters = GeoMath.GetDistance(hitPosition, lastEventPosition);

            // Debounce logic
            if (currentDistanceMeters.Meters < 1)
            {
                var elapsed = lastEventPosition.ReceiveTime != null ? _timerProvider.UtcNow - lastEventPosition.ReceiveTime.Value : TimeSpan.Zero;

                // Accept the hit if there was nearly no movement but a very heavy delta
                if (elapsed >= TripThresholdTime)
                {
                    _logger.LogDebug("While last event was close ({0:N2}), enough time has elapsed ({1} ms) to consider it valid", currentDistanceMeters.Meters, elapsed.TotalMilliseconds);
                    return true;
                }

                _logger.LogInformation("Debouncing field event because last event was only {0:N2} meters away {1} ms ago", currentDistanceMeters.Meters, elapsed.TotalMilliseconds);

                // Discard the projected event if it is taking place within the distance event is already billable
                return false;
            }

            return true;
        }

        private void OnPositionUpdate(object sender, GnssPositionReceivedEventArgs e)
        {
            ProcessPositionUpdate(e.Position);
        }

        /// <summary>
        /// Runs on every receiver fix. It always takes _tripLock before _plotEventLock; the same
        /// order is used by TripTrackingEnabled, so keeping it avoids deadlocks between position
        /// updates and the timer callbacks, which take only one of the two.
        /// </summary>
        private void ProcessPositionUpdate(GnssPosition position)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("FieldObserver was disposed.");
            }
            if (FieldCreator is null)
            {
                // No AB-Line(s) exist
                return;
            }

            lock (_tripLock)
            {
                lock (_plotEventLock)
                {
                    // A null fix drops every pending trip and plot projection, because their due
                    // times rest on a position that no longer holds.
                    if (position is null)
                    {
                        ClearProjectedTrip();
                        ClearProjectedPlotEvents();
                        return;
                    }

                    // make sure we have speed data
                    if (position.Speed is null && _plugin is IGnssAttachment attachment)
                    {
                        // Projecting due times divides distance by speed, so a fix without speed
                        // borrows the attachment's average speed. If neither is present, no due
                        // time is computed later and events wait for a position update.
                        position.Speed = attachment.AverageSpeed;
                    }

                    // Interpolate a position and apply offsets
                    var interpolated = GetInterpolatedPosition(position);
                    var adjusted = ApplyTripOriginOffset(interpolated, AbHeading);
                    _position = position = adjusted;

                    // Figure out what we just crossed over
                    var tripRegion = FieldCreator.GetTripRegionFromPoint(position);
                    var region = FieldCreator.GetRegionFromPoint(position);
                    var plot = tripRegion?.GetPlotFromPoint(position);
                    // A plot is kept only when the region reports one with a non-zero row and
                    // range; it is then replaced by the nearest plot. Zero in either means no
                    // plot, so alleys and margins yield null.
                    plot = !FieldCanContainPlot(plot) ? null : tripRegion?.GetNearestPlotFromPoint(position);

                    var spatialPlot = !FieldCanContainPlot(plot) ? null : tripRegion?.GetSpatialPlot(plot);
                    // Unlike plot, this ignores the row and range check, so projected plot events
                    // still have a reference plot between plots.
                    var allocationPlot = tripRegion?.GetNearestPlotFromPoint(position);

                    // When the position information is just outside of the tractor
                    // the field can suddenly have a null plot and we consider the implement near exiting the field
                    // So here we ask what is our plot position if the user willed the implement to be
                    // across the prior valid plot
                    GnssPosition testProjection = null;
                    GnssPosition testProjection2 = null;
                    var regionBoundariesRepaired = false;
                    FieldRegion testRegion = null;
                    FieldRegion testRegion2 = null;
                    // A fix can fall just outside the field while the implement still spans its
                    // edge. Points one third of TotalObservers plot widths to each side of the AB
                    // line are tested. For example, 3 observers and a 1.5 m plot width give an
                    // offset of 3 * 1.5 / 3 = 1.5 m. If only one side lands in a region, that side
                    // stands in for the position.
                    if (_lastRegion is not null && region is null)
                    {
                        // Check to see if lastRegion can contain the projection
                        var offset = _plugin.TotalObservers * FieldCreator.PlotDimensions.Width / 3.0;
                        testProjection = GeoMath.GetDestinationCoordinate(position, AbHeading + 90, offset);
                        testRegion = FieldCreator.GetRegionFromPoint(testProjection);
                        testProjection2 = GeoMath.GetDestinationCoordinate(position, AbHeading - 90, offset);
                        testRegion2 = FieldCreator.GetRegionFromPoint(testProjection2);
                        if (testRegion2 is null && testRegion is not null)
                        {
                            position = testProjection;
                        }

                        if (testRegion is null && testRegion2 is not null)
                        {
                            position = testProjection2;
                        }
                    }

                    if (region != _lastRegion && _lastPosition is not null && _lastRegion is not null)
                    {
                        // If either side test still lands in the last region, the exit is treated
                        // as not yet complete and the region is kept, which stops field exit and
                        // entry events from flickering at the edge.
                        if ((_lastRegion == testRegion || _lastRegion == testRegion2))
                        {
                            _logger.LogDebug("Implement has not fully exited from the last region");
                            region = _lastRegion;
                            regionBoundariesRepaired = true;
                        }
                    }

                    // Only when the boundary was repaired and no plot was found is the plot looked
                    // up at the side test points, taking the first side first.
                    if (_lastEventPlot != plot && plot is null && regionBoundariesRepaired)
                    {
                        // End up here if at the periphery of the field and visual markers are being placed
                        plot = tripRegion?.GetPlotFromPoint(testProjection) ?? tripRegion?.GetPlotFromPoint(testProjection2);
                        if (plot is not null)
                        {
                            _logger.LogDebug("Got a plot when considering full implement width: {0}", plot);
                            spatialPlot = !FieldCanContainPlot(plot) ? null : tripRegion?.GetSpatialPlot(plot);
                        }
                    }

                    // These still should not update because the ref position has not changed
                    RaisePositionReceived(new GnssPositionReceivedEventArgs(adjusted));
                    // This must run before the plot change handling, because it resets the
                    // suppressed events and the distance flags that the debounce in
                    // HandlePlotEvent reads.
                    UpdateEventThresholds(position, plot);

                    // The plot has changed
                    if (EstimatedPlotPosition != plot)
                    {

                        _logger.LogDebug("Position update caused plot change from {0} to {1}", _lastEventPlot, plot);

                        // PERF: Generous bulk of computation time
                        HandlePlotChangeFromPositionUpdate(position, plot, spatialPlot);
                    }

                    var tripTrackingEnabled = TripTrackingEnabled;
                    if (tripTrackingEnabled)
                    {
                        // End up here when trip should happen soon because tractor is on it
                        if (_projectedTripLine is not null)
                        {
                            // Did the trip already happen?
                            var tripCrossTrackError = GeoMath.GetCrossTrackError(_projectedTripLine.PointA,
                                _projectedTripLine.PointB, position);

                            // The trip already happened
                            if (Math.Abs(tripCrossTrackError.Meters) < 0.00001 || tripCrossTrackError.Meters * _projectedTripCrossTrackError <= 0)
                            {
                                // The timer is stopped first so the timer callback cannot raise
                                // the same trip a second time.
                                ClearTripTimer();

                                // PERF: Moderate impact
                                var backProjectedTripPoint = _geometryHelper.ComputeBackProjectedLineCrossing(
                                    position, _lastPosition, _projectedTripLine);

                                // So we minimize the error
                                LastTripError = backProjectedTripPoint.DistanceTo(position).Meters;
                                _logger.LogDebug("Tripping from position update.");
                                HandleTrip(backProjectedTripPoint, _projectedTripRegion, _projectedTripPlot, _projectedTripIsBoundary,
                                    _timerProvider.UtcNow);
                            }
                        }

                        if (tripRegion is not null)
                        {

                            // This only updates the trip while inside fields
                            var crossing = _geometryHelper.ComputeProjectedTripLine(position, AbHeading, tripRegion, out var projectedTripLine, out var projectedTripPlot, out var isBoundaryTrip);
                            if (crossing is not null)
                            {
                                SetProjectedTripPoint(position, crossing, projectedTripLine, tripRegion, projectedTripPlot, isBoundaryTrip);
                            }
                            else
                            {
                                ClearProjectedTrip();
                            }

                            var projectedHits = _geometryHelper.ComputeProjectedPlotEvents(position, AbHeading, tripRegion, allocationPlot);
                            if (projectedHits.Count == 0)
                            {
                                if (position.Speed?.MilesPerHour > 0.2)
                                {
                                    _logger.LogWarning("No projected plot events but we are inside a field. Speed: {0} Heading: {1}", position.Speed, position.TrueHeading);
                                }
                            }
                            // Only the four nearest crossings are scheduled. Every position update
                            // rebuilds the queue, so crossings further out are picked up by later
                            // fixes.
                            var fourClosestProjectedHits = projectedHits.Take(4);
                            SetProjectedPlotEvents(position, fourClosestProjectedHits);
                        }
                        else
                        {
                            // End up here when trip should happen when tractor is outside of the field
                            var crossing = _geometryHelper.ComputeRegionEntryPoint(position, AbHeading, true, out var projectedTripLine, out var projectedTripPlot, out var projectedRegion, out var _);
                            if (crossing is not null)
                            {
                                SetProjectedTripPoint(position, crossing, projectedTripLine, projectedRegion, projectedTripPlot, true);
                            }
                            else
                            {
                                ClearProjectedTrip();
                            }

                            var projectedHits = _geometryHelper.ComputeProjectedPlotEvents(position, AbHeading, projectedRegion, projectedTripPlot);
                            var fourClosestProjectedHits = projectedHits.Take(4);
                            SetProjectedPlotEvents(position, fourClosestProjectedHits);
                        }
                    }

                    // The region the implement is in changed
                    if (region != _lastRegion)
                    {
                        // We must call at least get heading once before we have been in a region
                        if (_lastPosition is not null)
                        {
                            // _lastRegion moves only when an enter or exit event was actually
                            // raised. A debounced change is tried again on the next fix.
                            var (isEntered, isExited) = HandleRegionChange(region, _lastRegion, spatialPlot, position, _lastPosition);

                            // Did we non gracefully enter/exit a field region because we simply crossed an edge or vertex?
                            if (isEntered || isExited)
                            {
                                // Record the field entering/exiting if tripping was enabled
                                _lastRegion = region;
                            }
                            else
                            {
                                _logger.LogDebug("Region change was NOT handled. Must have been debounced");
                            }
                        }
                        else
                        {
                            // The observer started within the field but never tripped the threshold distance
                            _lastRegion = region;
                            _logger.LogWarning("Field observer started inside of the field");
                        }
                    }

                    _lastPosition = position;
                    EstimatedPlotPosition = spatialPlot;
                    _estimatedPlotProperty?.SetValue(EstimatedPlotPosition);

                    // The first plot seen becomes the last event plot, so the next plot change has
                    // a plot to back project an exit from.
                    if (_lastEventPlot is null)
                    {
                        _lastEventPlot = plot;
                    }
                }
            }
        }

        private void SetPlotEventTimer(double dueTime)
        {
            // A due time at or below zero starts the timer with zero delay so the handler runs
            // right away.
            if (dueTime > 0) // Past due if there is no time on clock
            {
                _plotTimer.Start(TimeSpan.FromMilliseconds(dueTime * 1000));
            }
            else
            {
                _logger.LogDebug("Next plot timer event is past due {DueTime}", dueTime);
                _plotTimer.Start(TimeSpan.Zero);
            }
        }

        /// <summary>
        /// Rebuilds the plot event queue from scratch. The due time in Stopwatch ticks is distance
        /// / speed, less the age of the fix and the entry or exit offset. For example, 6 m at 3 m/s
        /// with a 0.5 s old fix and a 0.2 s entry offset is due in 1.3 s.
        /// </summary>
        private void SetProjectedPlotEvents(GnssPosition position, IEnumerable<(Point2D projectedHit, FieldLine line, Edge edge, PlotPosition plot, PlotEventType eventType)> projectedHits)
        {
            var heap = new List<ProjectedPlotEvent>();
            lock (_plotEventLock)
            {
                _projectedPlotEvents.Clear();
                foreach (var (projectedHit, line, edge, plot, eventType) in projectedHits)
                {
                    var distance = position.DistanceTo(projectedHit).Meters;
                    var projectedCrossTrackError = GeoMath.GetCrossTrackError(line.PointA, line.PointB,
                        position).Meters;

                    // Determine when the event should be fired based on heading, speed, and location of the position relative to the hit
                    long ticks = long.MaxValue; // lets the PlotEventTimer() advance.
                    // Near zero speed no time can be projected, so the event keeps long.MaxValue
                    // and is left for position updates to handle.
                    if (position.Speed is not null && position.Speed.Value.MetersPerSecond > 0.000001)
                    {
                        var elapsed = position.ReceiveTime != null ? _timerProvider.UtcNow.Subtract(position.ReceiveTime.Value).TotalSeconds : 0;
                        double offset;
                        switch (eventType)
                        {
                            case PlotEventType.FieldEntry:
                            case PlotEventType.PlotEntry:
                                offset = elapsed + EntryEventOffset.TotalSeconds;
                                break;
                            case PlotEventType.FieldExit:
                            case PlotEventType.PlotExit:
                                offset = elapsed + ExitEventOffset.TotalSeconds;
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                        var dueTime = (distance / position.Speed.Value.MetersPerSecond) - offset;
                        ticks = (long)(_timerProvider.Ticks + (dueTime * Stopwatch.Frequency));
                    }

                    var projectedHitPosition = new GnssPosition(projectedHit.Y, projectedHit.X)
                    {
                        ReceiveTime = ticks == long.MaxValue ? null : GetUtcDueTimeFromTicks(ticks),
                        Speed = position.Speed
                    };
                    var evt = new ProjectedPlotEvent(ticks, edge, eventType, line, plot, projectedCrossTrackError, projectedHitPosition);
                    heap.Add(evt);
                }

                // Queue the events
                var sorted = heap.OrderBy(n => n.DueTime).ThenByDescending(t => t.EventType).ToArray();
                // Events already past due are handled at once, in sorted order. The timer is set
                // for the first event still in the future. Every event not handled here, including
                // that one, is then queued.
                while (sorted.Length > 0 && sorted[0].DueTime != long.MaxValue)
                {
                    // Just handle this first skipped event
                    var dueTime = (sorted[0].DueTime - _timerProvider.Ticks) / (double)Stopwatch.Frequency;
                    if (dueTime > 0)
                    {
                        SetPlotEventTimer(dueTime);
                        break;
                    }

                    _logger.LogDebug("Handling past due {0} Due: {1:N3} s ago", sorted[0], dueTime);

                    // Fire past due events, queueing only those remaining
                    if (HandlePlotEvent(sorted[0].ProjectedPosition, sorted[0]))
                    {
                        _logger.LogInformation("Fired past due event {0}. Past Due: {1:N3} s ago", sorted[0], dueTime);
                    }
                    sorted = sorted.Skip(1).ToArray();
                }

                foreach (var @event in sorted)
                {
                    _projectedPlotEvents.Enqueue(@event);
                }
            }
        }

        /// <summary>
        /// Stores the projected trip and arms the trip timer for the time left after the fix's age.
        /// If that time is not positive, the trip fires at once. Below 0.22 m/s any running trip
        /// timer is cancelled, but the projection is kept for the crossing check on position
        /// updates.
        /// </summary>
        private void SetProjectedTripPoint(GnssPosition position, Point2D tripPoint, FieldLine tripLine, FieldRegion tripRegion, PlotPosition tripPlot, bool isBoundaryTrip)
        {
            _projectedTripDistance = position.DistanceTo(tripPoint).Meters;
            _projectedTripLine = tripLine;
            // A null plot throws after the distance and line have already been stored, but before
            // the rest of the projection is updated.
            _projectedTripPlot = tripPlot ?? throw new ArgumentNullException(nameof(tripPlot));
            _projectedTripPoint = tripPoint;
            _projectedTripRegion = tripRegion;
            _projectedTripCrossTrackError = GeoMath.GetCrossTrackError(tripLine.PointA, tripLine.PointB, position).Meters;
            _projectedTripIsBoundary = isBoundaryTrip;
            if (position.Speed != null)
            {
                if (position.Speed.Value.MetersPerSecond > 0.22)
                {
                    var estimatedDueTime = _projectedTripDistance / position.Speed.Value.MetersPerSecond;
                    var elapsed = position.ReceiveTime != null ? _timerProvider.UtcNow.Subtract(position.ReceiveTime.Value).TotalSeconds : 0;
                    _projectedTrip = _timerProvider.UtcNow.AddSeconds(estimatedDueTime - elapsed);

                    if (estimatedDueTime - elapsed > 0)
                    {
                        // Schedule trip event to happen in the future for when we reach the projectedTrip line.
                        SetTripTimer(estimatedDueTime - elapsed);
                    }
                    else
                    {
                        // Looks like we already need to trip
                        HandleTrip(_projectedTripPoint, _projectedTripRegion, _projectedTripPlot, _projectedTripIsBoundary, _projectedTrip);
                    }
                }
                else
                {
                    // We are not moving fast enough to trip
                    lock (_tripLock)
                    {
                        if (_tripTimer.IsRunning)
                        {
                            _logger.LogDebug("Cancelling active trip timer because speed is below threshold.");
                            ClearTripTimer();
                        }
                    }
                }
            }
            else
            {
                _logger.LogWarning("Position is missing speed information. Cannot compute projected trip time.");
            }
        }

        /// <summary>
        /// Clearing first sets the cancel event and stops the old timer. Resetting it afterwards
        /// lets only this newly started timer trip.
        /// </summary>
        private void SetTripTimer(double dueTime)
        {
            lock (_tripLock)
            {
                ClearTripTimer();

                // Enable timer for the projected trip point
                _tripTimerCancelEvent.Reset();
                _tripTimer.Start(TimeSpan.FromMilliseconds(dueTime * 1000));
            }
        }

        /// <summary>
        /// A plot event is raised when there is no previous event, when the edge differs from the
        /// last one, when the implement has moved past the distance threshold, or when an entry
        /// follows an exit. Otherwise it is a candidate for suppression.
        /// </summary>
        private bool ShouldHandlePlotEvent(ProjectedPlotEvent projectedPlotEvent)
        {
            return _lastPlotEventLocation is null ||
                !_geometryHelper.IsSameEdge(_lastEventPlot, _lastPlotEventEdge, projectedPlotEvent.Plot, projectedPlotEvent.Edge) ||
                _plotEventThresholdDistanceMet ||
                (projectedPlotEvent.EventType == PlotEventType.PlotEntry
                && _lastPlotEventType == PlotEventType.PlotExit);
        }

        /// <summary>
        /// Start adjusted position loop
        /// </summary>
        [Obsolete]
        private void StartAdjustmentLoop()
        {
            _logger.LogInformation("Starting adjusted position loop");
            _adjustmentLoopTimer.Start();
        }

        /// <summary>
        /// Stop the adjusted position loop
        /// </summary>
        [Obsolete]
        private void StopAdjustmentLoop()
        {
            // Start and stop run on the thread pool in no set order: a handler added since keeps the loop running.
            if (AdjustedPositionChanged is not null)
            {
                return;
            }

            if (_adjustmentLoopTimer.IsRunning)
            {
                _logger.LogInformation("Stopping adjusted position loop");
                _adjustmentLoopTimer.Stop();
            }
            else
            {
                _logger.LogDebug("Adjustment loop was stopped previously");
            }
        }

        /// <summary>
        /// The timer can fire after its trip was cancelled or replaced. The cancel event, checked
        /// under _tripLock, discards such stale callbacks. LastTripError is zero because the trip
        /// point itself is reported.
        /// </summary>
        private void TripTimerProc(TimerEventArgs e)
        {
            lock (_tripLock)
            {
                // Verify trip didn't get cancelled
                if (_tripTimerCancelEvent.WaitOne(0))
                {
                    return;
                }

                LastTripError = 0;
                _logger.LogDebug("Tripping from timer.");
                HandleTrip(_projectedTripPoint, _projectedTripRegion, _projectedTripPlot,
                    _projectedTripIsBoundary, _projectedTrip);
            }
        }

        /// <summary>
        /// Checks run in order: stale suppressed events are discarded first, then the distance
        /// flags are set. Crossing the plot event threshold releases any suppressed exit before any
        /// suppressed entry.
        /// </summary>
        private void UpdateEventThresholds(GnssPosition position, PlotPosition plot)
        {
            // Reset the suppressed debounced events if we have entered another plot while a debounce was pending
            if (_suppressedPlotEntryEvent?.Plot != plot)
            {
                if (_suppressedPlotEntryEvent is not null)
                {
                    _logger.LogDebug("Discarding suppressed {0} entry event on {1} because current plot is now {2}",
                        _suppressedPlotEntryEvent.Edge, _suppressedPlotEntryEvent.Plot, plot);
                }
                _suppressedPlotEntryEvent = null;
            }

            // A suppressed exit of the plot the implement is in again is dropped, because exiting
            // a plot that was re-entered would be wrong.
            if (_suppressedPlotExitEvent?.Plot == plot) // Makes no sense to fire back to back exit events
            {
                if (_suppressedPlotExitEvent is not null)
                {
                    _logger.LogDebug("Discarding suppressed {0} exit event on {1} because current plot is now {2}",
                        _suppressedPlotExitEvent.Edge, _suppressedPlotExitEvent.Plot, plot);
                }
                _suppressedPlotExitEvent = null;
            }

            // Record the trip threshold distance when the tractor has threshold met
            if (!_tripThresholdDistanceMet)
            {
                if (LastTripPoint is null ||
                    LastTripPoint.DistanceTo(position).Meters >= TripThresholdDistance)
                {
                    _tripThresholdDistanceMet = true;
                    _logger.LogDebug("Minimum trip threshold met ({0}) LastTripPoint: {1}.", position, LastTripPoint);
                }
            }

            // Store the tractor position when the tractor has threshold met
            if (!_plotEventThresholdDistanceMet)
            {
                if (_lastPlotEventLocation is null ||
                    _lastPlotEventLocation.DistanceTo(position).Meters >= TripThresholdDistance)
                {
                    _plotEventThresholdDistanceMet = true;
                    if (_lastEventPlot is null)
                    {
                        _logger.LogDebug("Plot event threshold met upon entering '{Plot}', but no previous event has occurred.", plot);
                    }
                    else
                    {
                        _logger.LogDebug("Plot event threshold met '{Plot}'. Last event plot: {LastEventPlot}. Edge: {Edge}. Type: {LastEventType} {Distance:N2} meters away.",
                            plot, _lastEventPlot, _lastPlotEventEdge, _lastPlotEventType, _lastPlotEventLocation?.DistanceTo(position).Meters);
                    }

                    var suppressedEntry = _suppressedPlotEntryEvent;
                    if (_suppressedPlotExitEvent is not null)
                    {
                        _logger.LogDebug("Fired suppressed plot {0} {1} exit due to exiting threshold region.",
                            _suppressedPlotExitEvent.Plot, _suppressedPlotExitEvent.Edge);
                        HandlePlotEventRaw(_suppressedPlotExitEvent.ProjectedPosition, _suppressedPlotExitEvent);
                    }

                    if (suppressedEntry is not null)
                    {
                        _logger.LogDebug("Fired suppressed plot  {0} {1} entry due to exiting threshold region.",
                            suppressedEntry.Plot, suppressedEntry.Edge);
                        HandlePlotEventRaw(suppressedEntry.ProjectedPosition, suppressedEntry);
                    }
                }
            }
        }
    }
}
