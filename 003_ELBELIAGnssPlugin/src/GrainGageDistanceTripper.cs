/*
 * Sends grain gage trip cycles at fixed distance intervals while the vehicle crosses a plot,
 * measuring from the GNSS position where the plot was entered. SetupForCollect and the start
 * button prepare a session and subscribe to field observer plot events. A plot entry calls Start,
 * which subscribes to adjusted position updates. Each update runs DetermineTrip, which compares
 * the straight-line distance from the start with TripDistance times CurrentInterval and, once it
 * is reached, waits out any countdown or running cycle before calling RunTripCycle. Grain gage
 * cycle events time each cycle and label it Distance, GrainGage or Flush, and the rolling average
 * cycle time sets LimitingTimePerTrip, from which a maximum driving speed is derived and
 * announced. Most state lives in device properties on the GNSS attachment, read and written by
 * property name, and the diagnostic ones exist only while distance tripping is enabled.
 */
using AsyncAwaitBestPractices;
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;
using DorneBex.Core;
using SELVEREN.Common.Units;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using GARRINIX.Units;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// Singleton distance tripper for the GNSS attachment. It keeps one active interval at a time:
    /// Start sets StartPosition and sets CurrentInterval to 1, each trip point increments
    /// CurrentInterval, and ClearActiveTripInterval or a plot exit ends the interval. Start,
    /// InvalidateFieldObserverEventSubscriptions and InvalidateAttachedGrainGage all remove a
    /// handler before adding it again.
    /// </summary>
    [Injectable<IDistanceTripper>(InjectAs.Singleton)]
    public class GrainGageDistanceTripper : IDistanceTripper
    {
        /// <summary>
        /// Exclusive upper bound for adopting an averaged cycle time as LimitingTimePerTrip in
        /// OnCycleCompleted. An average of 20000 ms or more is only logged, and the previous limit
        /// stays.
        /// </summary>
        public const int MaxCycleTimeMilliseconds = 20000;

        /// <summary>
        /// Starting guess for the time one trip needs. SetupForCollect multiplies it by the grain
        /// gage's TotalObservers, so 2 observers give 11600 ms. Enabling the setting uses it on its
        /// own.
        /// </summary>
        public const int MinCycleTimeMilliseconds = 5800;

        /// <summary>
        /// Group that holds most of the diagnostics registered in RegisterConditionalProperties; it
        /// reuses the category of the settings group.
        /// </summary>
        private readonly DevicePropertyGrouping _advancedDiagnostics;

        /// <summary>
        /// Enable setting. The object itself is also the lock that Start and
        /// OnAdjustedPositionChanged share, so the interval counters and CountdownTask change under
        /// one monitor.
        /// </summary>
        private readonly DeviceProperty _distanceTripProperty;

        /// <summary>
        /// Values of _cycleStartedCount recorded just before DetermineTrip runs a trip cycle.
        /// OnCycleStarted labels a cycle Distance when its number is in this list, and a flush uses
        /// the list's Count to compute the leftover distance and then clears it.
        /// </summary>
        private readonly List<int> _distanceTripCycles = new List<int>();

        private readonly IFieldObserver _fieldObserver;

        private readonly IGnssAttachment _gnssAttachment;

        private readonly ILogger _logger;

        private readonly INavigator _navigator;

        /// <summary>
        /// Speed samples since the last trip point, keyed by fix timestamp, so a repeated fix
        /// overwrites its sample rather than doubling its weight. Start and each trip point clear
        /// it, and the average of its samples feeds the speed limit check.
        /// </summary>
        private readonly ConcurrentDictionary<DateTime, Speed> _plotSpeeds = new ConcurrentDictionary<DateTime, Speed>();

        private readonly IServiceProvider _serviceProvider;

        private readonly DevicePropertyGrouping _settingsGroup;

        private readonly DeviceProperty _tripDistanceProperty;

        /// <summary>
        /// Rolling window of measured cycle durations in ms. OnCycleCompleted trims it to
        /// TotalIntervalsPerPlot entries after averaging.
        /// </summary>
        private readonly Queue<int> _previousCycleTimes = new Queue<int>();

        private DeviceProperty _completedInterval;

        /// <summary>
        /// Guards RegisterConditionalProperties so the conditional device properties are registered
        /// only once per enable.
        /// </summary>
        private bool _conditionalPropertiesRegistered;

        private DeviceProperty _currentInterval;

        /// <summary>
        /// Latest position handled by OnAdjustedPositionChanged. A flush falls back to it for the
        /// trip coordinates when no plot exit was recorded.
        /// </summary>
        private GnssPosition _currentLocation;

        /// <summary>
        /// Number of non-flush cycles started since the last flush; a flush cycle resets it to 0.
        /// </summary>
        private int _cycleStartedCount;

        /// <summary>
        /// Created on the first CycleStarted, restarted by each start and stopped on completion.
        /// Its IsRunning therefore serves as a cycle-in-progress flag alongside
        /// GrainGage.IsCycling.
        /// </summary>
        private Stopwatch _cycleTimer;

        private DeviceProperty _distanceFromLastTripProperty;

        private DeviceProperty _distanceTraveledDiagnostic;

        /// <summary>
        /// True from the start of a flush cycle until a flush completion arrives. Start reads it to
        /// warn when a new plot begins before the previous plot's flush.
        /// </summary>
        private bool _flushStarted;

        /// <summary>
        /// The grain gage whose events are subscribed. Detaching goes through this reference rather
        /// than the current AttachedParent, so the handlers can still be removed after the parent
        /// changes.
        /// </summary>
        private IHMGrainGage _grainGageAtInitialization;

        private DeviceProperty _grainGagePlotCount;

        /// <summary>
        /// Label of the most recently started cycle, shown on the cycle button and returned by
        /// GetCycleValue.
        /// </summary>
        private TypeOfTrip _heldLastTripType;

        private DeviceProperty _intermediateCountdown;

        /// <summary>
        /// Cleared by the Don't Show Again action of the low-speed warning. After that, the
        /// overspeed toast is shown in its place.
        /// </summary>
        private bool _showCalculatedSpeedUserNotificationWarning = true;
        
        /// <summary>
        /// Only ever compared with null: null means the initial calculated-speed notice has not
        /// been posted since SetupForCollect.
        /// </summary>
        private int? _lastNotifiedTimeLimit;

        /// <summary>
        /// Average speed in m/s of the previous trip interval. It stays null until the first trip
        /// point that had samples.
        /// </summary>
        private double? _lastPlotAverageSpeed;

        private DeviceProperty _lastPlotCompleted;

        private DeviceProperty _lastPlotStartedDeviceProperty;

        /// <summary>
        /// Plot where tripping last auto-started. OnPlotEntered ignores re-entry into the same
        /// range while it is set.
        /// </summary>
        private SpatialPlot _lastStartedPlotEntry;

        /// <summary>
        /// Edge through which that plot was entered. OnPlotExited advances the target plot only
        /// when the exit edge differs from this one.
        /// </summary>
        private Edge _lastStartetPlotEntryEdge;

        private DeviceProperty _limitingTimePerTrip;

        private DeviceProperty _nextTripDistanceDiagnostic;

        private DeviceProperty _plotCount;

        /// <summary>
        /// Location of the latest plot exit. The next flush cycle start uses it for the trip
        /// coordinates and then clears it.
        /// </summary>
        private GnssPosition _plotExitLocation;

        /// <summary>
        /// Plot that becomes LastPlotCompleted when a matching flush completes. It is set on plot
        /// exit or flush start and cleared on a navigator location change.
        /// </summary>
        private PlotPosition _plotToFlush;

        private DeviceProperty _tripIntervalDistanceDiagnostic;

        private DeviceProperty _tripLatitudeProperty;

        private DeviceProperty _tripLongitudeProperty;

        private DeviceProperty _tripTypeProperty;

        public GrainGageDistanceTripper(IGnssAttachment gnssAttachment, IServiceProvider serviceProvider, ILogger<GrainGageDistanceTripper> logger, INavigator navigator)
        {
            // Only the logger is null-checked; the other dependencies are used without checks
            // below.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _logger.LogDebug("Constructing distance tripper");

            _gnssAttachment = gnssAttachment;
            _serviceProvider = serviceProvider;
            _navigator = navigator;
            
            // Resolved here so the handlers have a cycle button before SetupForCollect resolves it
            // again.
            CycleButton = serviceProvider.GetRequiredService<ICycleButtonStateMachine>();
            // The attachment must also implement IGnssPlugin, or this cast throws
            // InvalidCastException.
            _fieldObserver = ((IGnssPlugin)gnssAttachment).FieldObserver;
            // No code here removes this subscription; Navigator_PlotChanged checks the settings
            // itself.
            _navigator.PlotChanged += Navigator_PlotChanged;
            _settingsGroup = new DevicePropertyGrouping("DistanceTripping", "DistanceTripping")
            {
                CategoryDisplayName = Properties.Resources.GrainGage_Trip,
                GroupDisplayName = Properties.Resources.Distance_Trip
            };
            _advancedDiagnostics = new DevicePropertyGrouping(_settingsGroup.CategoryName, "Advanced", int.MaxValue, int.MaxValue)
            {
                CategoryDisplayName = _settingsGroup.CategoryDisplayName,
                GroupDisplayName = Resource.Advanced
            };

            //setup DistanceTripping settings

            _distanceTripProperty = RegisterProperty<bool>(
                nameof(IsDistanceTripEnabled),
                new DevicePropertyMetadata(
                    Properties.Resources.Distance_Tripping,
                    Properties.Resources.DistanceTrippingEnabledPropertyDescription),
                new DevicePropertyValueMetadata(new EnableDisableBooleanFormatter())
                ).AsSetting(_settingsGroup);

            // The trip distance is stored in meters with a validator range of 0 to 999. Start
            // separately rejects values of 0 or less.
            _tripDistanceProperty = RegisterProperty<double>(
                nameof(TripDistance),
                new DevicePropertyMetadata(
                    Properties.Resources.Trip_Distance,
                    Properties.Resources.TripDistancePropertyDescription),
                new DevicePropertyValueMetadata(
                    new DecimalPropertyValueValidator(0, 999, 1),
                    new DecimalValueFormatter(2, 2, 1, 1),
                    DistanceUnits)
                ).AsSetting(_settingsGroup);

            // Toggling the setting registers or removes the conditional properties and
            // re-evaluates the grain gage subscriptions.
            _distanceTripProperty.ValueReceived += OnDistanceTripEnabledChanged;
            _tripDistanceProperty.SortOrder = int.MaxValue;
            _distanceTripProperty.SortOrder = int.MaxValue;

            // A new parent may be a different grain gage, so InvalidateAttachedGrainGage moves the
            // subscriptions to it.
            _gnssAttachment.AttachedParentChanged += OnAttachedGrainGageChanged;
        }

        /// <summary>
        /// Number of trip cycles sent in the current plot. Like the other GetValue/SetValue
        /// properties, it reads and writes the attachment property named after itself, so it
        /// depends on RegisterConditionalProperties having registered that name.
        /// </summary>
        public int CompletedInterval
        {
            get => GetValue<int>();

            private set => SetValue(value);
        }

        /// <summary>
        /// The DetermineTrip task that is still waiting on a countdown or a running cycle.
        /// OnAdjustedPositionChanged sets it, and clears it when that same task finishes.
        /// </summary>
        public Task CountdownTask { get; private set; }

        /// <summary>
        /// Index of the next trip point in the plot; the target distance is TripDistance times this
        /// value. Start sets it to 1, DetermineTrip increments it and ClearActiveTripInterval
        /// resets it to 0.
        /// </summary>
        public int CurrentInterval
        {
            get => GetValue<int>();

            private set => SetValue(value);
        }

        /// <summary>
        /// Distance credited to the latest cycle: TripDistance for a distance cycle, 0 for a time
        /// cycle, and the leftover plot length for a flush.
        /// </summary>
        public double DistanceFromLastTrip
        {
            get => GetValue<double>();

            set => SetValue(value);
        }

        /// <summary>
        /// Straight-line meters from StartPosition to the latest position, set by DetermineTrip.
        /// </summary>
        public double DistanceTraveled
        {
            get => GetValue<double>();

            set => SetValue(value);
        }

        /// <summary>
        /// Returns a new units object on each call; the trip distance setting and the distance
        /// diagnostics share this definition.
        /// </summary>
        public static DevicePropertyUnits DistanceUnits
        {
            get
            {
                return new DevicePropertyUnits(Unit.Meter, Unit.Meter, Unit.Feet);
            }
        }

        /// <summary>
        /// Remaining countdown in ms while DetermineTrip waits before tripping, and 0 otherwise.
        /// </summary>
        public int IntermediateCountdown
        {
            get => GetValue<int>();

            private set => SetValue(value);
        }

        public IDeviceProperty IsDistanceTripEnabledProperty
        {
            get { return _distanceTripProperty; }
        }

        /// <summary>
        /// Plot whose flush completed. DetermineTrip drops a trip when this equals PlotToTripIn.
        /// </summary>
        public PlotPosition LastPlotCompleted
        {
            get => GetValue<PlotPosition>();

            private set => SetValue<PlotPosition>(value);
        }

        /// <summary>
        /// Estimated ms that one trip needs. The speed limit is TripDistance divided by this value
        /// in seconds.
        /// </summary>
        public int LimitingTimePerTrip
        {
            get => GetValue<int>();

            private set => SetValue(value);
        }

        public int PlotCount
        {
            get => GetValue<int>();

            private set
            {
                SetValue(value);
                // Resetting the plot counter also resets the grain gage plot counter, which keeps
                // the two in step for the comparisons in DetermineTrip.
                if (value == 0)
                    GrainGagePlotCount = 0;
            }
        }

        /// <summary>
        /// Plot the tripper expects to trip in. DetermineTrip and Start act only when the nearest
        /// plot has the same Range.
        /// </summary>
        public PlotPosition PlotToTripIn
        {
            get => GetValue<PlotPosition>();

            private set => SetValue(value);
        }

        /// <summary>
        /// A 6 m plot with 2.5 m trips gives 6 / 2.5 = 2.4, which becomes 3 trip points. The value
        /// also caps the cycle time window in OnCycleCompleted.
        /// </summary>
        public int TotalIntervalsPerPlot
        {
            get
            {
                // Convert double to int and round up
                return (int)Math.Ceiling(_fieldObserver.PlotDimensions.Length / TripDistance);
            }
        }

        public IDeviceProperty TripDistanceProperty
        {
            get { return _tripDistanceProperty; }
        }

        public double TripLatitude
        {
            get => GetValue<double>();

            set => SetValue(value);
        }

        public double TripLongitude
        {
            get => GetValue<double>();

            set => SetValue(value);
        }

        public string TripType
        {
            get => GetValue<string>();

            set => SetValue(value);
        }

        /// <summary>
        /// Plots counted from grain gage flush cycle starts. PlotCount, by contrast, counts Start
        /// calls.
        /// </summary>
        protected int GrainGagePlotCount
        {
            get => GetValue<int>();

            set => SetValue(value);
        }

        /// <summary>
        /// Null when the parent is not an IHMGrainGage. Only OnStartButtonClick uses a
        /// null-conditional on it; the other callers expect a gage to be attached.
        /// </summary>
        private IHMGrainGage GrainGage
        {
            get { return _gnssAttachment.AttachedParent as IHMGrainGage; }
        }

        /// <summary>
        /// Target distance from the start for the current interval.
        /// </summary>
        public double NextTripDistance
        {
            get => GetValue<double>();

            set => SetValue(value);
        }

        /// <summary>
        /// Meters still to go to the target; the value turns negative once the target is passed.
        /// </summary>
        public double TripIntervalDistance
        {
            get => GetValue<double>();

            set => SetValue(value);
        }

        /// <summary>
        /// Position at which each interval's trip point was reached, keyed by interval number.
        /// Intervals restart at 1 in each plot, so entries are overwritten plot by plot.
        /// </summary>
        public ConcurrentDictionary<int, GnssPosition> RawTripPositions { get; } = new ConcurrentDictionary<int, GnssPosition>();

        /// <inheritdoc />
        public GnssPosition FlushCyclePositionAfterCountdownStarts { get; set; }

        /// <inheritdoc />
        public ICycleButtonStateMachine CycleButton { get; set; }

        /// <inheritdoc />
        public double TripDistance
        {
            // Unboxes the setting value, so it must be stored as a double.
            get => (double)_tripDistanceProperty.Value;

            set => _tripDistanceProperty.SetValue(value);
        }

        public bool IsDistanceTripEnabled
        {
            get => (bool)_distanceTripProperty.Value;

            set
            {
                _distanceTripProperty.SetValue(value);

                // Registration is guarded by a flag, so both this setter and the ValueReceived
                // handler can call it.
                RegisterConditionalProperties();
            }
        }

        /// <summary>
        /// When false, plot entry and exit events are ignored and SetupForCollect skips the AB line
        /// requirement.
        /// </summary>
        public bool AutoStart { get; set; } = true;

        /// <inheritdoc />
        public void ClearActiveTripInterval()
        {
            // While collecting with the attachment enabled, a reset is refused if tracking or
            // distance tripping is off, and the position subscription stays in place. In every
            // other state the interval is cleared.
            if (_gnssAttachment.IsEnabled && GrainGage.CollectionEnabled)
            {
                if (!_fieldObserver.TripTrackingEnabled || !IsDistanceTripEnabled)
                {
                    _logger.LogInformation("Trip tracking is disabled, ignoring distance trip reset");
                    return;
                }
            }
            if (StartPosition != null || IsDistanceTripEnabled && CurrentInterval != 0)
            {
                _logger.LogDebug("Resetting distance trip");
            }
            // Stops the distance measurement; Start subscribes again for the next plot.
            _fieldObserver.AdjustPositionChanged -= OnAdjustedPositionChanged;

            StartPosition = null;
            // CurrentInterval is backed by a conditional property, so it is written only while
            // distance tripping is enabled.
            if (IsDistanceTripEnabled)
            {
                CurrentInterval = 0;
            }
        }

        public void Start()
        {
            // Starts from the field observer's current adjusted position and discards Start's
            // success flag.
            var startLocation = _fieldObserver.AdjustedPosition;

            Start(startLocation);
        }

        /// <summary>
        /// Null when no interval is active, or when the start point was outside the target plot's
        /// range.
        /// </summary>
        public GnssPosition StartPosition { get; private set; }

        /// <inheritdoc />
        public void AttachDistanceTripper()
        {
            _logger.LogDebug("Attaching distance tripper to graingage events");

            // Precondition: no handlers are already attached to this gage.
            // InvalidateAttachedGrainGage detaches before calling this.
            GrainGage.CollectionEnabledChanged += OnCollectionEnabledChange;

            GrainGage.CycleStarted += OnCycleStarted;
            GrainGage.CycleCompleted += OnCycleCompleted;

            GrainGage.OnPreviewCommandFailed += GrainGageOnPreviewCommandFailed;

            if (_grainGageAtInitialization != GrainGage)
            {
                _logger.LogInformation("Updating attached graingage");
            }
            // Remembered so that DetachDistanceTripper removes the handlers from this gage even if
            // AttachedParent changes later.
            _grainGageAtInitialization = GrainGage;
        }

        /// <inheritdoc />
        public void DetachDistanceTripper()
        {
            // Does nothing when no gage was remembered. The reference is kept here;
            // InvalidateAttachedGrainGage clears it when it does not reattach.
            if (_grainGageAtInitialization != null)
            {
                _logger.LogDebug("Detatching distance tripper");

                _grainGageAtInitialization.CollectionEnabledChanged -= OnCollectionEnabledChange;

                _grainGageAtInitialization.CycleStarted -= OnCycleStarted;
                _grainGageAtInitialization.CycleCompleted -= OnCycleCompleted;

                _grainGageAtInitialization.OnPreviewCommandFailed -= GrainGageOnPreviewCommandFailed;
            }
        }

        /// <inheritdoc />
        public void Reset()
        {
            ClearActiveTripInterval();
        }

        public async Task SetupForCollect()
        {
            // Plot events are removed here and added back only when the start button is clicked.
            UnsubscribeFromPlotsEvents();

            CycleButton = _serviceProvider.GetRequiredService<ICycleButtonStateMachine>();

            //don't automatically enable button, the user is forced to press start
            if (IsDistanceTripEnabled && GrainGage.CollectionMode == CollectionMode.Strip && _gnssAttachment.IsEnabled)
            {
                //check for sub cycle that isn't 1
                if (GrainGage is ISubCycleDevice subCycleDevice && subCycleDevice.MaxSubCycleCount > 1)
                {
                    // Distance tripping in strip mode needs a max sub cycle count of 1. Otherwise
                    // the returned notification is awaited and harvest is exited.
                    var notification = await BlockingUserNotification.ShowError(
                        Properties.Resources.Distance_tripping_is_not_compatible_with_a_sub_cycle_greater_than_1__Please_go_to_settings_and_change_the_max_sub_cycle_count_or_disable_distance_tripping_,
                        Properties.Resources.Sub_Cycle_Configuration_Error,
                        NotificationAction.NoOp(Resource.Exit_Harvest));
                    await notification;
                    await ExitHarvest();
                    return;
                }
                else
                {
                    // Only the first region's AB line is checked, and only when AutoStart is on.
                    if (_fieldObserver.FieldCreator?.Regions.FirstOrDefault()?.ABLine == null && AutoStart)
                    {
                        var notification = await BlockingUserNotification.ShowWarning(
                            Properties.Resources.Distance_tripping_requires_an_AB_line_or_a_sensor_to_indicate_the_start_of_plot__Configure_an_AB_line_for_this_map__connect_to_a_photoelectric_sensor__or_disable_distance_tripping_on_the_GNSS_attachment_to_avoid_this_warning_,
                            Properties.Resources.Invalid_Distance_Trip_Configuration,
                            NotificationAction.NoOp(Resource.Exit_Harvest));
                        await notification;
                        await ExitHarvest();
                        return;
                    }
                    else
                    {
                        //reset our count just in case
                        LastPlotCompleted = null;
                        // Setting PlotCount to 0 also clears GrainGagePlotCount through the
                        // PlotCount setter.
                        PlotCount = 0;

                        var displayedTripDistance = string.Empty;
                        // The trip distance is kept in meters and converted to feet for display
                        // only.
                        if (DevicePropertyFormatter.DisplayUnits == Units.English)
                        {
                            var tripDistanceFt = UnitConverter.ConvertValue(TripDistance,
                                Unit.Meter, Unit.Feet);
                            displayedTripDistance = $"{tripDistanceFt:#.#} {Unit.Feet.ShortDisplay}";
                        }
                        else
                        {
                            displayedTripDistance = $"{TripDistance:#.##} {Unit.Meter.ShortDisplay}";
                        }
                        // These checks warn without stopping: a trip distance below 1.5 m, or one
                        // above half the plot length plus 0.5 m. For an 8 m plot, anything over
                        // 4.5 m triggers the second warning.
                        if (TripDistance < 1.5)
                        {
                            ToastNotificationPost.SendWarning(string.Format(Properties.Resources.The_configured_trip_distance___0___is_smaller_than_expected, displayedTripDistance), Properties.Resources.Suspicious_Trip_Distance);
                        }
                        else if (TripDistance > ((_fieldObserver.PlotDimensions.Length / 2) + 0.5))
                        {
                            ToastNotificationPost.SendWarning(string.Format(Properties.Resources.The_configured_trip_distance___0___is_larger_than_half_the_plot_length, displayedTripDistance), Properties.Resources.Suspicious_Trip_Distance);
                        }
                    }
                }
            }

            // For example, 2 observers give 11600 ms, which with a 2.5 m trip distance yields a
            // speed limit of 2.5 / 11.6 ≈ 0.22 m/s.
            if (IsDistanceTripEnabled)
            {
                // Set starting estimate based on sum of min cycle times
                LimitingTimePerTrip = MinCycleTimeMilliseconds * GrainGage.TotalObservers;
                TripType = "";
            }

            // Clearing _lastNotifiedTimeLimit makes the next InvalidateSpeedLimitations post the
            // initial max speed notice again.
            _lastPlotAverageSpeed = null;
            _lastNotifiedTimeLimit = null;

            CountdownTask = null;

            _previousCycleTimes.Clear();

            _lastStartedPlotEntry = null;
            // OnStartButtonClick removes this handler itself once the countdown requirement is
            // met.
            CycleButton.StartButtonClicked += OnStartButtonClick;
        }

        private void AddPlotSpeedIfNotNull(GnssPosition position)
        {
            // Fixes without a timestamp or speed are skipped. A fix with a repeated timestamp
            // replaces the earlier sample.
            if (!position.TimeStamp.HasValue || !position.Speed.HasValue)
            {
                return;
            }

            _plotSpeeds[(DateTime)position.TimeStamp] = (Speed)position.Speed;
        }

        /// <summary>
        /// A stored average from the previous interval decides on its own. Only when none exists
        /// are the current samples averaged, and with no samples at all the result is true. For
        /// example, 2.5 m per 11600 ms gives a limit of 0.216 m/s, so a stored average of 0.3 m/s
        /// returns true.
        /// </summary>
        private bool AverageSpeedOfLastCycleGreaterThanLimit()
        {
            var speedLimitMetersPerSecond = GetSpeedLimitInMetersPerSecond();
            // A null stored average makes this comparison false, so the check falls through to the
            // next step.
            if (_lastPlotAverageSpeed > speedLimitMetersPerSecond)
            {
                return true;
            }

            if (_lastPlotAverageSpeed != null)
            {
                return false;
            }

            // No samples counts as over the limit, so a first trip point without data still
            // triggers the notices in InvalidateSpeedLimitations.
            if (_plotSpeeds.Count < 1)
            {
                return true;
            }

            var averageSpeedMetersPerSecond = _plotSpeeds.Average(x => x.Value.MetersPerSecond);
            if (averageSpeedMetersPerSecond > speedLimitMetersPerSecond)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs for each adjusted position during an active interval. The part before the first
        /// await runs inside OnAdjustedPositionChanged's lock; that part covers the target check
        /// and the CurrentInterval increment, so two position updates cannot both claim one
        /// interval. Afterwards the method may wait out a countdown and a running cycle before
        /// calling RunTripCycle, and several checks can drop the trip.
        /// </summary>
        private async Task DetermineTrip(GnssPosition startLocation, GnssPosition currentLocation)
        {
            // Adjust trip interval to total distance traveled, this is more robust for slower GrainGage operation
            var distance = GeoMath.GetDistance(startLocation, currentLocation);
            DistanceTraveled = distance.Meters;

            // The target grows with the interval. With 2.5 m trips, interval 1 trips at 2.5 m and
            // interval 2 at 5 m, both measured from StartPosition rather than from the previous
            // trip point.
            var distanceTarget = TripDistance * CurrentInterval;

            NextTripDistance = distanceTarget; // This is the target

            TripIntervalDistance = distanceTarget - distance.Meters; // This is how much further the target distance is

            // For example, at 5.1 m on interval 2 (target 5 m) the trip fires and the next target
            // becomes 7.5 m.
            if (distance.Meters >= distanceTarget)
            {
                // Snapshots taken before the increment. They identify this trip in logs and in
                // later checks, even if other updates advance the counters while this task waits.
                var interval = CurrentInterval;

                var plot = PlotCount;

                this.CurrentInterval++;

                RawTripPositions[interval] = currentLocation;

                // Runs before SetLastAveragedSpeedInterval, so it judges the average stored at the
                // previous trip point.
                if (AverageSpeedOfLastCycleGreaterThanLimit())
                {
                    _logger.LogDebug("The average speed of plot {0} was faster ({1}m/s) than the recommended speed {2:N2} m/s", plot, _lastPlotAverageSpeed?.ToString("N2"), GetSpeedLimitInMetersPerSecond());
                    InvalidateSpeedLimitations();
                }

                SetLastAveragedSpeedInterval();

                // Samples are kept per interval, so the next interval's average starts empty.
                _plotSpeeds.Clear();

                //check if we're in the right plot now
                _logger.LogInformation("Reached trip point for plot {0} interval #{1} after {2:N2} m from start averaging {3} m/s", PlotCount, interval, distance.Meters, _lastPlotAverageSpeed?.ToString("N2"));

                // The interval was already consumed by the increment above, so a trip dropped here
                // is not retried at the next position.
                if (LastPlotCompleted == PlotToTripIn)
                {
                    _logger.LogError("Plot number {0} was already complete when trip distance was reached for interval {1}", LastPlotCompleted, interval);
                    return;
                }

                var plotCurrentlyIn = _fieldObserver.GetLastRegion()?.GetNearestPlotFromPoint(currentLocation);

                // Only the Range of the nearest plot is compared, not the whole plot.
                if (PlotToTripIn.Range == plotCurrentlyIn?.Range)
                {
                    var completeStartedTimer = Stopwatch.StartNew();
                    var earlyFlushState = false;
                    // In countdown mode the trip waits for the configured countdown, polling every
                    // 100 ms; for example, 3 s becomes 3000 ms.
                    if (CycleButton.IsCountdownMode)
                    {
                        var countdownSettingSeconds = CycleButton.CurrentSettings?.CountdownTime;

                        if (countdownSettingSeconds > 0)
                        {
                            var countdownMs = (CycleButton.CurrentSettings.CountdownTime) * 1000;
                            // Records GrainGagePlotCount when the cycle button is pressed during
                            // the wait, and stays null if it is not pressed.
                            int? plotCountAtClick = null;

                            void OnClick(object sender, EventArgs args)
                            {
                                plotCountAtClick = GrainGagePlotCount;
                            }

                            _logger.LogDebug("Awaiting {0} ms countdown to send distance trip", countdownMs);
                            CycleButton.OnCycleButtonClicked += OnClick;
                            while (completeStartedTimer.ElapsedMilliseconds < countdownMs)
                            {
                                // While a cycle is running, the button shows Queued_Distance. The
                                // override is cleared again if that cycle finishes before the
                                // countdown does.
                                var cycling = GrainGage.IsCycling || (_cycleTimer?.IsRunning ?? false);
                                if (cycling)
                                {
                                    if (CycleButton.VisualStateOverride != CycleButtonState.Queued_Distance)
                                    {
                                        CycleButton.VisualStateOverride = CycleButtonState.Queued_Distance;
                                        _logger.LogWarning("Distance trip is counting down but GrainGage trip is processing");
                                    }
                                }
                                else
                                {
                                    if (CycleButton.VisualStateOverride == CycleButtonState.Queued_Distance)
                                    {
                                        //need to clear our distance trip queued state
                                        _logger.LogInformation("Clearing the visual override because the previous cycle completed during distance countdown.");
                                        CycleButton.VisualStateOverride = null;
                                    }
                                }
                                // SubText shows the whole seconds left; for example, 2450 ms
                                // remaining is shown as 2.
                                IntermediateCountdown = (int)(countdownMs - completeStartedTimer.ElapsedMilliseconds);
                                CycleButton.SubText = (IntermediateCountdown / 1000d).ToString("N0");

                                await Task.Delay(100);

                                // Gives up the trip when three conditions all hold: the cycle
                                // button is counting down, the wait is still within the larger of
                                // 2000 ms and half the countdown (a 6000 ms countdown gives 3000
                                // ms), and a press during the wait came when GrainGagePlotCount
                                // was one below this trip's plot snapshot. A null plotCountAtClick
                                // makes the last test false.
                                if (CycleButton.IsCountingDown
                                    && completeStartedTimer.ElapsedMilliseconds < Math.Max(2000, countdownMs / 2)
                                    && plot == plotCountAtClick + 1)
                                {
                                    _logger.LogWarning("Flush was requested within the first 2 seconds of the distance trip. Ignoring distance trip");

                                    CycleButton.OnCycleButtonClicked -= OnClick;
                                    IntermediateCountdown = 0;
                                    return;
                                }

                                // If a cycle is still running within the final 250 ms,
                                // earlyFlushState is set, so the extra delays below apply even if
                                // that cycle ends immediately.
                                if (countdownMs - completeStartedTimer.ElapsedMilliseconds < 250
                                    && (GrainGage.IsCycling || (_cycleTimer?.IsRunning ?? false)))
                                {
                                    //need to send our early flush setup now
                                    earlyFlushState = true;
                                }
                            }

                            // The local click handler is removed on both exits of the wait, so
                            // repeated waits do not stack handlers.
                            CycleButton.OnCycleButtonClicked -= OnClick;

                            //reset now that counting down is complete
                            CycleButton.SubText = null;
                            IntermediateCountdown = 0;

                            // Another position update may have tripped the next interval while
                            // this one waited.
                            if (interval + 1 != CurrentInterval)
                            {
                                _logger.LogInformation("Current distance interval changed from {0} to {1}. Overlapping distance trips. Current plot {2} Start plot {3}", interval, CurrentInterval, PlotCount, plot);
                            }
                        }
                    }

                    // Any running cycle must end before the trip cycle is sent.
                    if (earlyFlushState || GrainGage.IsCycling || (_cycleTimer?.IsRunning ?? false))
                    {
                        //await the GrainGage to finish cycle
                        var lastCycleEventArgs = (CollectionEventArgs)null;
                        _logger.LogWarning("GrainGage was currently cycling when distance trip reached at interval {0} on plot number {1}", interval, plot);

                        CycleButton.SubText = "Distance Queued";
                        CycleButton.VisualStateOverride = CycleButtonState.Queued_Distance;

                        // Captures the args of the cycle that completes during the wait, so its
                        // FlushCycle flag can be checked below.
                        void lastCycleSubscriber(object sender, CollectionEventArgs args)
                        {
                            _logger.LogDebug("lastCycleEventArgs set");
                            lastCycleEventArgs = args;
                        }

                        lastCycleEventArgs = null;

                        GrainGage.CycleCompleted += lastCycleSubscriber;

                        var timer = Stopwatch.StartNew();

                        _logger.LogDebug("Distance Trip triggered, but another cycle is running. Entering while loop");

                        var hitCompleteTime = false;

                        // Waits at most 20 s in 100 ms steps. After that the trip proceeds even if
                        // the gage still reports cycling.
                        while ((GrainGage.IsCycling || (_cycleTimer?.IsRunning ?? false))
                            && timer.Elapsed.TotalSeconds < 20)
                        {
                            _logger.LogDebug("Distance Trip triggered, but another cycle is running so waiting 100ms");

                            await Task.Delay(100);

                            // Set once the loop body has run, which means the code actually
                            // waited.
                            hitCompleteTime = true;
                        }

                        if (hitCompleteTime || earlyFlushState)
                        {
                            // After a wait, this polls every 50 ms until a completion has been
                            // captured; the gage then gets another 250 ms.
                            while (hitCompleteTime && lastCycleEventArgs == null)
                            {
                                _logger.LogDebug("Distance Trip triggered, but another cycle was running and lastCycleEventArgs is null, so waiting an extra 50ms");

                                await Task.Delay(50);
                            }

                            _logger.LogDebug("Distance Trip triggered, but GrainGage is still not ready, so waiting an extra 50ms");

                            await Task.Delay(250);
                        }

                        GrainGage.CycleCompleted -= lastCycleSubscriber;

                        // The two calls differ only in their second argument. Either one reporting
                        // a running or queued cycle script counts.
                        var isScriptRunning =
                            GrainGage.ScriptRunner.HasRunningOrQueuedCycleScript(CycleScriptType.Cycle, 1)
                                || GrainGage.ScriptRunner.HasRunningOrQueuedCycleScript(CycleScriptType.Cycle, 2);

                        CycleButton.SubText = null;
                        CycleButton.VisualStateOverride = null;

                        // The trip is dropped when the plot already finished during the wait (a
                        // cycle script pending, a flush just completed, or the plot already marked
                        // complete) and the gage plot count still equals this trip's plot
                        // snapshot.
                        if ((isScriptRunning
                                    || (lastCycleEventArgs?.FlushCycle ?? false)
                                    || PlotToTripIn == LastPlotCompleted)
                                && plot == GrainGagePlotCount)
                        {
                            _logger.LogWarning("The plot {0} completed before distance trip could be processed", plot);
                            return;
                        }

                        _logger.LogInformation("Completed awaiting previous cycle after {0} ms", timer.ElapsedMilliseconds);
                    }

                    CycleButton.VisualStateOverride = null;
                    // Tracking or collection may have been turned off during the wait; in that
                    // case the trip is skipped with a toast.
                    if (!_fieldObserver.TripTrackingEnabled || !GrainGage.CollectionEnabled)
                    {
                        ToastNotificationPost.SendWarning(Properties.Resources.Distance_trip_was_skipped_because_tripping_was_disabled, Properties.Resources.Distance_Trip_Skipped);
                        return;
                    }

                    _logger.LogInformation("Sending distance trip after {0} ms - {1:N2} m (expected: {2:N2} m)", completeStartedTimer.ElapsedMilliseconds, distance.Meters, distanceTarget);

                    // The trip coordinates and the cycle number are stored before RunTripCycle, so
                    // OnCycleStarted can label the resulting cycle Distance.
                    TripLatitude = currentLocation.Latitude;
                    TripLongitude = currentLocation.Longitude;
                    _distanceTripCycles.Add(_cycleStartedCount);

                    CycleButton.SubText = Properties.Resources.Distance;
                    await GrainGage.RunTripCycle();

                    // Counts only trips whose RunTripCycle has finished.
                    CompletedInterval += 1;
                }
                else
                {
                    _logger.LogWarning("We are not in the right plots yet, so skipping distance trip");
                }
            }
        }

        /// <summary>
        /// Reads the attachment property named after the calling member. A null value gives default
        /// (0, false or null); any other value is cast, so the stored type must match T.
        /// </summary>
        private T GetValue<T>([CallerMemberName] string propertyName = null)
        {
            var value = _gnssAttachment.GetProperty(propertyName).Value;
            if (value == null)
            {
                return default;
            }

            return (T)value;
        }

        private void GrainGageOnPreviewCommandFailed(object sender, ELBELIA.Devices.ErrorEventArgs e)
        {
            if (!IsDistanceTripEnabled)
            {
                return;
            }

            // Only while distance tripping is enabled does this show the failure and set Ignore;
            // otherwise the event is left untouched.
            UserNotificationPost.SendError(string.Format(Properties.Resources.An_error_occurred_with_the_following_message___0___Causes_may_include___n___Grain_Gage_cycle_requires_more_time_before_next_cycle_request__n___Configuration_settings_may_be_requiring_more_time_to_cycle, e.Message), Properties.Resources.Failed_to_Process_Trip_Cycle);
            e.Ignore = true;
        }

        private void InvalidateAttachedGrainGage()
        {
            // Nothing changes while the same gage stays attached and both settings are on.
            // Otherwise the handlers are removed first and added back only when both settings are
            // enabled, so this path never adds a second set of handlers.
            if (_grainGageAtInitialization != GrainGage || !IsDistanceTripEnabled || !_gnssAttachment.IsEnabled)
            {
                DetachDistanceTripper();
                if (IsDistanceTripEnabled && _gnssAttachment.IsEnabled)
                {
                    AttachDistanceTripper();
                }
                else
                {
                    // Forgetting the gage makes the next enable count as a gage change, so the
                    // handlers are attached again.
                    _grainGageAtInitialization = null;
                    _logger.LogInformation("Distance tripping is not enabled so it will not subscribe to GrainGage events");
                }
            }
        }

        private void InvalidateFieldObserverEventSubscriptions()
        {
            // Removing the handlers first keeps repeated start clicks from adding the plot
            // handlers twice.
            UnsubscribeFromPlotsEvents();
            if (IsDistanceTripEnabled)
            {
                _logger.LogInformation("Subscribing to field observer events for distance tripping");
                _fieldObserver.PlotEntered += OnPlotEntered;
                _fieldObserver.PlotExited += OnPlotExited;
                _fieldObserver.FieldExited += OnFieldExited;
            }
        }

        /// <summary>
        /// First raises LimitingTimePerTrip to at least the countdown length. It then posts the
        /// initial max speed notice once per session, and afterwards either a low-speed
        /// configuration warning or an overspeed toast whenever the average speed is over the
        /// limit.
        /// </summary>
        private void InvalidateSpeedLimitations()
        {
            if (!IsDistanceTripEnabled)
            {
                return;
            }

            if (CycleButton.IsCountdownMode)
            {
                // Converts countdown seconds to ms; for example, 10 s gives 10000, which replaces
                // a 5800 ms limit.
                var countdownTime = CycleButton.CurrentSettings.CountdownTime * 1000;
                if (LimitingTimePerTrip < countdownTime)
                {
                    _logger.LogInformation("Countdown time is the limiting factor at {0} ms", countdownTime);
                    LimitingTimePerTrip = countdownTime; //always limited by the countdown time
                }
            }

            if (_lastNotifiedTimeLimit == null || AverageSpeedOfLastCycleGreaterThanLimit())
            {
                // For example, 2.5 m per 10000 ms gives 0.25 m/s, shown as 0.90 km/h or 0.6 mph.
                var limitingSpeed = new Speed(GetSpeedLimitInMetersPerSecond());

                var displayedSpeed = DevicePropertyFormatter.DisplayUnits == Units.English ?
                    $"{limitingSpeed.MilesPerHour:N1} {Unit.MilesPerHour.ShortDisplay}" :
                    $"{limitingSpeed.KilometersPerHour:N2} {Unit.KilometersPerHour.ShortDisplay}";

                if (_lastNotifiedTimeLimit == null)
                {
                    UserNotificationPost.SendSuccess(
                        string.Format(Properties.Resources.Calculated_Max_Speed_is__0__Based_on_a_trip_distance_of__1___2_,
                        displayedSpeed, _tripDistanceProperty.DisplayValue, _tripDistanceProperty.DisplayUnits), Properties.Resources.Distance_Trip_Speed_Limitations);
                }
                else
                {
                    // The low-speed warning fires at or below 0.5 mph or 0.8 km/h. A limit of 0.25
                    // m/s (0.56 mph, 0.90 km/h) passes both tests.
                    if (_showCalculatedSpeedUserNotificationWarning && (limitingSpeed.MilesPerHour <= 0.5 || limitingSpeed.KilometersPerHour <= 0.8))
                    {
                        UserNotificationPost.SendWarning(
                            string.Format(Properties.Resources.Calculated_max_speed_of__0__is_lower_than_expected__Please_check_GrainGage_settings_that_impact_how_long_it_takes_to_process_a_cycle_, displayedSpeed),
                            Properties.Resources.Possible_Configuration_Issue,
                            NotificationAction.ForAction(() => _showCalculatedSpeedUserNotificationWarning = false, Properties.Resources.Don_t_Show_Again, true),
                            NotificationAction.NoOp(Properties.Resources.OK));
                    }
                    else
                    {
                        ToastNotificationPost.SendWarning(
                            string.Format(Properties.Resources.You_are_driving_faster_than_the_max_speed_of__0_, displayedSpeed),
                            Properties.Resources.Distance_Trip_Speed_Limitations);
                    }
                }

                // Any non-null value marks the initial notice as shown.
                _lastNotifiedTimeLimit = LimitingTimePerTrip;
            }
        }

        private void Navigator_PlotChanged(object sender, PlotChangedEventArgs e)
        {
            // A navigator location change restarts plot tracking: completion state and both plot
            // counters are cleared, and the navigator's current observer plot becomes the target.
            if (e.IsLocationChange && IsDistanceTripEnabled && _gnssAttachment.AttachedParent is IHMGrainGage)
            {
                LastPlotCompleted = _plotToFlush = null;
                PlotCount = 0;
                PlotToTripIn = e.CurrentObserverPlot;
                _logger.LogDebug("PlotToTripIn changed to: {0}", PlotToTripIn);
            }
        }

        private async Task NotifyUserWithErrorCountdownTimerRequired(string primaryMessage)
        {
            // Flags set by the notification actions and acted on after the notification completes.
            bool openSetup = false;
            bool exitHarvest = false;

            var notification = await BlockingUserNotification.ShowError(primaryMessage, Properties.Resources.Countdown_Time_Not_Configured,
                NotificationAction.ForAction(() => openSetup = true, Properties.Resources.Configure_Cycle_Countdown, true),
                NotificationAction.ForAction(() => exitHarvest = true, Resource.Exit_Harvest, true));
            await notification;

            // Collection is stopped whichever action was chosen.
            await _gnssAttachment.AttachedParent.StopCollection();

            if (openSetup)
            {
                // ConfigureAwait(false) lets the rest of the method continue off the original
                // context.
                await OpenCycleSetup().ConfigureAwait(false);
            }
            if (exitHarvest)
            {
                await ExitHarvest().ConfigureAwait(false);
            }
        }
        
        /// <summary>
        /// async void handler for each adjusted position update. It unsubscribes itself once
        /// collection or the attachment is off, recovers a missing StartPosition when the vehicle
        /// is in the target range, adds a speed sample and hands the position to DetermineTrip.
        /// Exceptions thrown here do not reach the field observer that raised the event.
        /// </summary>
        private async void OnAdjustedPositionChanged(object sender, FieldLocationEventArgs e)
        {
            if (!GrainGage.CollectionEnabled || !_gnssAttachment.IsEnabled)
            {
                _logger.LogWarning("Collection is no longer enabled, no need to keep distance trip tracking");
                ClearActiveTripInterval();
                if (sender is IFieldObserver fieldObserver)
                {
                    fieldObserver.AdjustPositionChanged -= OnAdjustedPositionChanged;
                }
                return;
            }

            if (e.Location != null && _fieldObserver.TripTrackingEnabled && IsDistanceTripEnabled)
            {
                //look for start point
                if (StartPosition == null)
                {
                    _logger.LogWarning("Start position was not set previously");
                    // Recovery uses the field observer's current adjusted position, not
                    // e.Location, and works only inside the target plot's range.
                    var nearestPlot = _fieldObserver.GetLastRegion()?.GetNearestPlotFromPoint(_fieldObserver.AdjustedPosition);
                    StartPosition = nearestPlot != null
                        && PlotToTripIn != null && nearestPlot?.Range == PlotToTripIn?.Range
                        ? _fieldObserver.AdjustedPosition
                        : null;
                }

                if (StartPosition is { } startLocation)
                {
                    _currentLocation = e.Location;

                    // The sample is added before the trip check, so it counts toward the interval
                    // being judged.
                    AddPlotSpeedIfNotNull(_currentLocation);

                    // Snapshot used after the await to tell whether another update advanced the
                    // interval.
                    var originalInterval = CurrentInterval;

                    Task currentTask;

                    //ensure two position changes don't cause us to trip twice
                    lock (_distanceTripProperty)
                    {
                        // DetermineTrip runs synchronously up to its first await while the lock is
                        // held, and that part includes its CurrentInterval increment.
                        currentTask = DetermineTrip(startLocation, _currentLocation);

                        //only one can start at a time
                        if (!currentTask.IsCompleted)
                        {
                            // A previous countdown that is still running is only logged;
                            // CountdownTask then refers to the newer task.
                            if (CountdownTask != null && !CountdownTask.IsCompleted)
                            {
                                _logger.LogDebug("Previous countdown task existed when next distance interval {0} was tripped", originalInterval);
                            }
                            CountdownTask = currentTask;
                        }
                        else
                        {
                            // A task that finished synchronously needs no tracking. A fault is
                            // rethrown as its AggregateException with the original stack trace.
                            if (currentTask.IsFaulted)
                            {
                                //check for exceptions
                                if (currentTask.Exception is not null)
                                {
                                    ExceptionDispatchInfo.Capture(currentTask.Exception).Throw();
                                }
                            }

                            return;
                        }
                    }

                    await currentTask;

                    //the task should be complete at this time and we need to clear our locks for the next trip to occur
                    lock (_distanceTripProperty)
                    {
                        // Clears CountdownTask only if no newer trip replaced it in the meantime.
                        if (currentTask == CountdownTask)
                        {
                            CountdownTask = null;
                        }
                        else if (originalInterval != CurrentInterval)
                        {
                            _logger.LogDebug("Another countdown task existed when interval {0} completed. Current interval: {1}", originalInterval, CurrentInterval);
                        }
                    }
                }
                else
                {
                    _logger.LogWarning("Cannot determine a start location");
                }
            }
        }

        private void OnAttachedGrainGageChanged(object sender, EventArgs e)
        {
            InvalidateAttachedGrainGage();
        }

        private void OnCollectionEnabledChange(object sender, CollectionEnabledChangedArgs e)
        {
            // Collection toggles reset plot tracking. Turning collection on also recalculates the
            // speed limit, which posts the initial notice if none has been posted yet.
            if (IsDistanceTripEnabled && _gnssAttachment.IsEnabled)
            {
                _logger.LogInformation("Collection enabled changed and distance tripping is enabled");

                LastPlotCompleted = null;
                PlotCount = 0;
                _lastStartedPlotEntry = null;
                if (e.NewValue)
                {
                    InvalidateSpeedLimitations();
                }
            }
        }

        private void OnCycleCompleted(object sender, CollectionEventArgs e)
        {
            // Stopping the timer ends the IsRunning signal that DetermineTrip waits on.
            CycleButton.SubText = null;
            _cycleTimer?.Stop();

            if (e.FlushCycle)
            {
                _flushStarted = false;
                // Only a flush whose observer number equals TotalObservers moves _plotToFlush into
                // LastPlotCompleted.
                if (e.Observer == GrainGage.TotalObservers)
                {
                    LastPlotCompleted = _plotToFlush;
                    _logger.LogInformation("Completed plot {0}", LastPlotCompleted);
                }
            }

            // In this state no handlers should be attached, so they are removed here and nothing
            // is timed.
            if (!IsDistanceTripEnabled || !_gnssAttachment.IsEnabled)
            {
                _logger.LogError("Distance tripping is not enabled, so it should not be subscribed to GrainGage events");
                DetachDistanceTripper();
                return;
            }

            // No cycle start has been seen yet, so there is no duration to record.
            if (_cycleTimer == null)
            {
                return;
            }
            // Flush cycles are timed too. The average includes the new entry before trimming: with
            // a window of 3 and times of 6000, 7000, 8000 and 9000 ms, the average is 7500 and
            // then 6000 is dropped.
            _previousCycleTimes.Enqueue((int)_cycleTimer.ElapsedMilliseconds);
            var averageCycleMilliseconds = (int)(_previousCycleTimes.Average());
            if (_previousCycleTimes.Count > TotalIntervalsPerPlot)
            {
                _previousCycleTimes.Dequeue();
            }

            // The limit only rises here; a shorter average leaves it unchanged.
            if (averageCycleMilliseconds <= LimitingTimePerTrip)
            {
                _logger.LogDebug("{0} was already set to {1} ms which is longer than the last cycle length {2} ms", nameof(LimitingTimePerTrip), LimitingTimePerTrip, averageCycleMilliseconds);
                return;
            }

            // For example, a 7500 ms average replaces 5800 ms, which lowers the speed limit for
            // 2.5 m trips from 0.43 to 0.33 m/s.
            if (averageCycleMilliseconds < MaxCycleTimeMilliseconds)
            {
                LimitingTimePerTrip = averageCycleMilliseconds;
                InvalidateSpeedLimitations();
            }
            else
            {
                _logger.LogWarning("Average cycle time {0} ms was too long to be used as the {1}", averageCycleMilliseconds, nameof(LimitingTimePerTrip));
            }
        }

        private void OnCycleStarted(object sender, CollectionEventArgs e)
        {
            // Created lazily on the first cycle start.
            if (_cycleTimer == null)
            {
                _cycleTimer = new Stopwatch();
            }

            _cycleTimer.Restart();
            _flushStarted = e.FlushCycle;
            // Cycles are numbered per plot by the start count. A cycle is labelled Distance if
            // that number was recorded in DetermineTrip, and GrainGage (a time cycle) otherwise.
            _heldLastTripType = _distanceTripCycles.Contains(_cycleStartedCount) ?
                TypeOfTrip.Distance : TypeOfTrip.GrainGage;
            // A distance cycle is credited one TripDistance, and a time cycle 0.
            DistanceFromLastTrip = _heldLastTripType == TypeOfTrip.Distance ? TripDistance : 0;

            if (e.FlushCycle)
            {
                _heldLastTripType = TypeOfTrip.Flush;
                // Leftover length after the distance trips: an 8 m plot with 2.5 m trips and 2
                // distance trips gives 8 - 5 = 3 m. A negative result becomes 0.
                var finalDistanceFromPreviousTrip = _gnssAttachment.PlotLength - TripDistance * _distanceTripCycles.Count;
                DistanceFromLastTrip = finalDistanceFromPreviousTrip <= 0 ? 0 : finalDistanceFromPreviousTrip;

                // Prefers the plot exit position, then the latest tracked position, then 0.
                TripLatitude = _plotExitLocation?.Latitude ?? _currentLocation?.Latitude ?? 0;
                TripLongitude = _plotExitLocation?.Longitude ?? _currentLocation?.Longitude ?? 0;
                _plotExitLocation = null;
                // Plots are counted by flush starts, and the per-plot counters restart for the
                // next plot.
                GrainGagePlotCount += 1;
                _cycleStartedCount = 0;
                _distanceTripCycles.Clear();

                // The flushing plot is the navigator's current observer plot, and the target moves
                // to the navigator's next plot.
                _plotToFlush = _navigator.CurrentObserverPlot;
                PlotToTripIn = _navigator.PeekNext();
            }
            else
            {
                // Incremented after the label is chosen, so the number matches the one
                // DetermineTrip recorded before its trip cycle started.
                _cycleStartedCount += 1;
            }

            // Shows Distance, GrainGage or Flush on the cycle button until the cycle completes.
            CycleButton.SubText = _heldLastTripType.ToString();
        }

        private void OnDistanceTripEnabledChanged(object sender, DevicePropertyValueReceivedEventArgs e)
        {
            // Registration changes only on an actual value change; receiving the same value again
            // skips it.
            if (e.Previous as bool? != e.Value as bool?)
            {
                _logger.LogInformation("Distance tripping enabled: {0}", e.Value);

                if (e.Value is true)
                {
                    RegisterConditionalProperties();
                    // Set after registration because its backing property is one of the
                    // conditional ones.
                    LimitingTimePerTrip = MinCycleTimeMilliseconds; // Start at a safe limit of current cycle settings
                }
                else
                {
                    UnregisterConditionalProperties();
                }
            }
            // Runs on every received value, whether it changed or not.
            InvalidateAttachedGrainGage();
        }

        private void OnFieldExited(object sender, FieldLocationEventArgs e)
        {
            if (!IsDistanceTripEnabled)
            {
                return;
            }

            _logger.LogInformation("Field exited");

            // Clearing the last entry lets the next plot entry start, even in the same range.
            _lastStartedPlotEntry = null;
            ClearActiveTripInterval();
        }

        private void OnPlotEntered(object sender, PlotEventArgs e)
        {
            if (!AutoStart)
            {
                return;
            }
            if (!IsDistanceTripEnabled)
            {
                return;
            }
            // Re-entry into the range that was last started is ignored until the field is exited,
            // or until setup or a collection toggle clears the entry.
            if (_lastStartedPlotEntry != null && _lastStartedPlotEntry.Range == e.CurrentPlot?.Range)
            {
                _logger.LogWarning("Ignoring plot entry for {0} because it matches the range of the last started plot {1}", e.CurrentPlot, _lastStartedPlotEntry);
                return;
            }
            _logger.LogInformation("Auto marking distance trip start point based on plot entry of {0}", e.CurrentPlot);
            // The plot and edge are remembered only if Start accepted the entry.
            if (Start(e.Location))
            {
                _lastStartedPlotEntry = e.CurrentPlot;
                _lastStartetPlotEntryEdge = e.Edge;
            }
        }

        private void OnPlotExited(object sender, PlotEventArgs e)
        {
            if (!AutoStart)
            {
                return;
            }
            // Exits through SideA or SideB within the range that was last started are ignored
            // entirely, which leaves the interval active.
            if (_lastStartedPlotEntry != null && _lastStartedPlotEntry.Range == e.CurrentPlot?.Range && (e.Edge == Edge.SideA || e.Edge == Edge.SideB))
            {
                _logger.LogWarning("Ignoring plot exit for {0} because it matches the range of the last started plot {1}. Current: {2}", e.PreviousPlot, _lastStartedPlotEntry, e.CurrentPlot);
                return;
            }

            // The target advances only when collection is on, the exit edge differs from the entry
            // edge, and the exit point is nearest the target plot's range.
            var plotCurrentlyIn = _fieldObserver.GetLastRegion()?.GetNearestPlotFromPoint(e.Location);
            //if we don't need to cancel out trip at end we can switch to next plot it will process with next cycle
            if (GrainGage.CollectionEnabled && _lastStartetPlotEntryEdge != e.Edge
               && PlotToTripIn?.Range == plotCurrentlyIn?.Range)
            {
                // The exited plot waits for its flush. The next target is PeekNext if the
                // navigator still points at the exited plot, and the navigator's current plot
                // otherwise.
                _plotToFlush = PlotToTripIn;
                PlotToTripIn = PlotToTripIn == _navigator.CurrentObserverPlot ? _navigator.PeekNext() : _navigator.CurrentObserverPlot;
            }

            // Kept for the flush's trip coordinates; the interval ends on every exit that reaches
            // this point.
            _plotExitLocation = e.Location;
            ClearActiveTripInterval();
        }

        private void OnStartButtonClick(object sender, EventArgs e)
        {
            // The plot handlers are added on every click, including one that is rejected below.
            InvalidateFieldObserverEventSubscriptions();

            // Without countdown mode, distance tripping or the RemoteEnter trip action stops here.
            // This handler stays subscribed, so the next click checks again.
            if (!CycleButton.IsCountdownMode)
            {
                if (IsDistanceTripEnabled)
                {
                    NotifyUserWithErrorCountdownTimerRequired(Properties.Resources.A_countdown_timer_is_required_when_distance_tripping__Configure_the_cycle_button_to_a_countdown_time_that_represents_the_clean_out_time_for_the_combine__or_exit_harvest_and_disable_distance_tripping).SafeFireAndForget();
                    return;
                }
                else if (_gnssAttachment.AdditionalTripAction == AdditionalTripAction.RemoteEnter)
                {
                    NotifyUserWithErrorCountdownTimerRequired(Properties.Resources.A_countdown_timer_is_required_when_Additional_Trip_Action_is_set_to_Remote_Enter__Configure_the_cycle_button_to_a_countdown_time_that_represents_the_clean_out_time_for_the_combine__or_exit_harvest_and_change_the_Additional_Trip_Action).SafeFireAndForget();
                    return;
                }
            }

            // Unsubscribed only after the countdown check passes.
            CycleButton.StartButtonClicked -= OnStartButtonClick;

            if (GrainGage?.CollectionMode != CollectionMode.Strip && IsDistanceTripEnabled)
            {
                // The strip mode error runs on the thread pool, and the click does not await it.
                Task.Run(async () =>
                {
                    var notification = await BlockingUserNotification.ShowError(
                        Properties.Resources.Distance_Tripping_can_only_be_used_in_Strip_Mode__Setup_Harvest_again_and_select_Strip_Mode__or_disable_Distance_Tripping_under_general_GNSS_settings,
                        Properties.Resources.Improper_Settings_for_Distance_Tripping,
                        NotificationAction.NoOp(Resource.Exit_Harvest));
                    await notification;
                    await ExitHarvest().ConfigureAwait(false);
                }).SafeFireAndForget();
            }
        }

        /// <summary>
        /// Runs the cycle button's countdown setup command with no parameter.
        /// </summary>
        private Task OpenCycleSetup()
        {
            return CycleButton.ShowCountdownCycleSetupCommand.ExecuteAsync(null);
        }

        private void RegisterConditionalProperties()
        {
            // Runs only while distance tripping is enabled, and only once until
            // UnregisterConditionalProperties clears the flag.
            if (!IsDistanceTripEnabled || _conditionalPropertiesRegistered)
            {
                return;
            }

            _conditionalPropertiesRegistered = true;
            _logger.LogDebug("RegisterConditionalProperties");

            // TripType is the data source. DistanceFromLastTrip, TripLatitude and TripLongitude
            // are registered as its dependencies and are removed from it again on unregistration.
            _tripTypeProperty = RegisterProperty<string>(
                nameof(TripType),
                new DevicePropertyMetadata(Properties.Resources.Trip_Type),
                new DevicePropertyValueMetadata(
                    new StringPropertyValueValidator(),
                    new DevicePropertyUnits(Unit.None))
                ).AsDataSource().AsDiagnostic(_advancedDiagnostics);

            _distanceFromLastTripProperty = RegisterProperty<double>(
                nameof(DistanceFromLastTrip),
                new DevicePropertyMetadata(Properties.Resources.Distance_From_Last_Trip),
                new DevicePropertyValueMetadata(
                    new DecimalPropertyValueValidator(-0.01d, 999.99d, 1),
                    new DecimalValueFormatter(2, 2, 1, 1),
                    DistanceUnits)
                ).AsDependency(_tripTypeProperty).AsDiagnostic(_advancedDiagnostics);

            // Latitude and longitude share a -180 to 180 range with 9 decimals, and neither is
            // registered as a diagnostic.
            _tripLatitudeProperty = RegisterProperty<double>(
                nameof(TripLatitude),
                new DevicePropertyMetadata(Properties.Resources.Trip_Latitude),
                new DevicePropertyValueMetadata(
                    new DecimalPropertyValueValidator(-180, 180, 9),
                    new DecimalValueFormatter(12, 9)
                    {
                        UseSignificantFigures = false
                    })
                ).AsDependency(_tripTypeProperty);
            
            _tripLongitudeProperty = RegisterProperty<double>(
                nameof(TripLongitude),
                new DevicePropertyMetadata(Properties.Resources.Trip_Longitude),
                new DevicePropertyValueMetadata(
                    new DecimalPropertyValueValidator(-180, 180, 9),
                    new DecimalValueFormatter(12, 9)
                    {
                        UseSignificantFigures = false
                    })
                ).AsDependency(_tripTypeProperty);

            // These three distance diagnostics go in the settings group rather than the advanced
            // one.
            _distanceTraveledDiagnostic = RegisterProperty<double>(
               nameof(DistanceTraveled),
               new DevicePropertyMetadata(Properties.Resources.Distance_Traveled),
               new DevicePropertyValueMetadata(
                   new DecimalPropertyValueValidator(double.MinValue, double.MaxValue, 2),
                   new DecimalValueFormatter(2, 2, 1, 1),
                   DistanceUnits)
               ).AsDiagnostic(_settingsGroup);

            _nextTripDistanceDiagnostic = RegisterProperty<double>(
                nameof(NextTripDistance),
                new DevicePropertyMetadata(Properties.Resources.Next_Trip_Interval),
                new DevicePropertyValueMetadata(
                    new DecimalPropertyValueValidator(double.MinValue, double.MaxValue, 2),
                    new DecimalValueFormatter(2, 2, 1, 1),
                    DistanceUnits)
                ).AsDiagnostic(_settingsGroup);
            
            _tripIntervalDistanceDiagnostic = RegisterProperty<double>(
                nameof(TripIntervalDistance),
                new DevicePropertyMetadata(Properties.Resources.Next_Trip_Distance),
                new DevicePropertyValueMetadata(
                    new DecimalPropertyValueValidator(double.MinValue, double.MaxValue, 2),
                    new DecimalValueFormatter(2, 2, 1, 1),
                    DistanceUnits)
                ).AsDiagnostic(_settingsGroup);

            // The counters and plot markers below back the GetValue/SetValue properties of the
            // same names, which depend on this registration.
            _intermediateCountdown = RegisterProperty<int>(
               nameof(IntermediateCountdown),
               new DevicePropertyMetadata(Properties.Resources.Intermediate_Countdown_Timer),
               new DevicePropertyValueMetadata(
                   new NumericPropertyValueValidator(int.MinValue, int.MaxValue),
                   new DevicePropertyUnits(Unit.Milliseconds))
               ).AsDiagnostic(_advancedDiagnostics);

            _limitingTimePerTrip = RegisterProperty<int>(
               nameof(LimitingTimePerTrip),
               new DevicePropertyMetadata(Properties.Resources.Limiting_Time_Per_Trip),
               new DevicePropertyValueMetadata(
                   new NumericPropertyValueValidator(int.MinValue, int.MaxValue),
                   new DevicePropertyUnits(Unit.Milliseconds))
               ).AsDiagnostic(_advancedDiagnostics);

            _grainGagePlotCount = RegisterProperty<int>(
               nameof(GrainGagePlotCount),
               new DevicePropertyMetadata(Properties.Resources.GrainGage_Plot_Count),
               new DevicePropertyValueMetadata(
                   new NumericPropertyValueValidator(int.MinValue, int.MaxValue),
                   new DevicePropertyUnits(Unit.None))
               ).AsDiagnostic(_advancedDiagnostics);

            _plotCount = RegisterProperty<int>(
             nameof(PlotCount),
             new DevicePropertyMetadata(Properties.Resources.Plot_Count),
             new DevicePropertyValueMetadata(
                 new NumericPropertyValueValidator(int.MinValue, int.MaxValue),
                 new DevicePropertyUnits(Unit.None))
             ).AsDiagnostic(_advancedDiagnostics);

            _currentInterval = RegisterProperty<int>(
             nameof(CurrentInterval),
             new DevicePropertyMetadata(Properties.Resources.Current_Distance_Interval),
             new DevicePropertyValueMetadata(
                 new NumericPropertyValueValidator(int.MinValue, int.MaxValue),
                 new DevicePropertyUnits(Unit.None))
             ).AsDiagnostic(_advancedDiagnostics);

            _completedInterval = RegisterProperty<int>(
                nameof(CompletedInterval),
                new DevicePropertyMetadata(Properties.Resources.Completed_Distance_Interval),
                new DevicePropertyValueMetadata(
                    new NumericPropertyValueValidator(int.MinValue, int.MaxValue),
                    new DevicePropertyUnits(Unit.None))
                ).AsDiagnostic(_advancedDiagnostics);

            _lastPlotStartedDeviceProperty = RegisterProperty<PlotPosition>(
                  nameof(PlotToTripIn),
                  new DevicePropertyMetadata(Properties.Resources.PlotToTripIn),
                  new DevicePropertyValueMetadata(
                      new DefaultPropertyValueValidator(typeof(PlotPosition)),
                      new DevicePropertyUnits(Unit.None))
                  ).AsDiagnostic(_advancedDiagnostics);

            _lastPlotCompleted = RegisterProperty<PlotPosition>(
                nameof(LastPlotCompleted),
                new DevicePropertyMetadata(Properties.Resources.LastPlotCompleted),
                new DevicePropertyValueMetadata(
                    new DefaultPropertyValueValidator(typeof(PlotPosition)),
                    new DevicePropertyUnits(Unit.None))
                ).AsDiagnostic(_advancedDiagnostics);
        }

        private DeviceProperty RegisterProperty<T>(string propertyName, DevicePropertyMetadata propertyMetadata, DevicePropertyValueMetadata propertyValueMetadata)
        {
            // Registers through RegisterDetachedProperty under the given name, which GetValue and
            // SetValue later look up.
            return _gnssAttachment.RegisterDetachedProperty<T>(propertyName, propertyMetadata, propertyValueMetadata);
        }

        private void SetLastAveragedSpeedInterval()
        {
            // With no samples, the previous average is kept.
            if (_plotSpeeds.Count > 0)
            {
                _lastPlotAverageSpeed = _plotSpeeds.Average(x => x.Value.MetersPerSecond);
            }
        }

        private void SetValue<T>(T value, [CallerMemberName] string propertyName = null)
        {
            // Writes the attachment property named after the calling member.
            _gnssAttachment.GetProperty(propertyName).SetValue(value);
        }

        /// <summary>
        /// Begins an interval at startPosition and returns whether it did. It refuses when
        /// collection is off, when the gage is not in strip mode, when distance tripping is off, or
        /// when TripDistance is 0 or less. Trip tracking being off is only logged.
        /// </summary>
        private bool Start(GnssPosition startPosition)
        {
            InvalidateAttachedGrainGage();

            if (!GrainGage.CollectionEnabled)
            {
                _logger.LogInformation("Collection is not enabled, so distance tripping will not be started");
                return false;
            }
            if (GrainGage.CollectionMode != CollectionMode.Strip && IsDistanceTripEnabled)
            {
                //distance tripping is not compatible with other modes
                _logger.LogDebug("Distance tripping can only be used in strip mode");
                return false;
            }
            if (!IsDistanceTripEnabled)
            {
                _logger.LogWarning("Distance tripping setting is not enabled, so start will be ignored");
                return false;
            }
            if (!_fieldObserver.TripTrackingEnabled && IsDistanceTripEnabled)
            {
                _logger.LogDebug("Trip tracking is disabled, start of distance trip will be ignored");
            }
            if (TripDistance <= 0)
            {
                UserNotificationPost.SendError(Properties.Resources.Trip_distance_cannot_be_set_to_0__Update_your_trip_distance_in_your_GNSS_attachment_settings, Properties.Resources.Invalid_Trip_Distance);
                return false;
            }

            if (CurrentInterval > 0)
            {
                if (StartPosition != null)
                {
                    // Leftover starting position, from an edge case where previous plot did not complete the trip before going to the next plot, prior to this start of this trip.
                    _logger.LogWarning("Plot {0} was still started on interval {1} at position {2} when the next distance trip started at {3}", PlotCount, CurrentInterval, StartPosition, startPosition);
                    // The toast appears only if the previous plot has no flush started and the
                    // gage reports a plot in progress.
                    if (!_flushStarted && GrainGage.IsPlotInProgress) //handle case when you are at end of plot and do not process last distance trip before next plot
                    {
                        _logger.LogError("Flush has not been started on previous plot {0} when next distance trip plot was being started", PlotCount);

                        ToastNotificationPost.SendError(Properties.Resources.Traveling_too_quickly_to_for_distance_trip_constraints__Wait_for_flush_to_start_before_proceeding_into_next_plot_, Properties.Resources.Distance_Trip_Error);
                    }
                }
            }

            // Removed first so that the subscription at the end of the method is not doubled.
            _fieldObserver.AdjustPositionChanged -= OnAdjustedPositionChanged;

            // Uses the same lock as OnAdjustedPositionChanged, so a trip check running under that
            // lock never sees these counters half updated.
            lock (_distanceTripProperty)
            {
                // Start measuring distance
                CompletedInterval = 0;
                CurrentInterval = 1;
                ++PlotCount;
                _logger.LogDebug("Monitoring position changes for plot {0}", PlotCount);

                // StartPosition stays null when the start point is nearest a plot in another
                // range. OnAdjustedPositionChanged then tries to recover it on later updates.
                var plotInRegion = _fieldObserver.GetLastRegion()?.GetNearestPlotFromPoint(startPosition);
                //Ensure we're not on a different plot
                StartPosition = plotInRegion?.Range == PlotToTripIn?.Range ? startPosition : null;
            }

            // Speed samples restart with the start fix.
            _plotSpeeds.Clear();
            AddPlotSpeedIfNotNull(startPosition);
            _fieldObserver.AdjustPositionChanged += OnAdjustedPositionChanged;

            return true;
        }

        private void UnregisterConditionalProperties()
        {
            //we will make all of our conditional properties no longer available
            _tripTypeProperty?.UnregisterDependency(nameof(DistanceFromLastTrip));
            _tripTypeProperty?.UnregisterDependency(nameof(TripLatitude));
            _tripTypeProperty?.UnregisterDependency(nameof(TripLongitude));

            // Each property is removed from the property, diagnostic and data source registries.
            // The fields keep the old objects until the next registration replaces them.
            UnregisterProperty(_distanceTraveledDiagnostic);
            UnregisterProperty(_nextTripDistanceDiagnostic);
            UnregisterProperty(_tripIntervalDistanceDiagnostic);

            UnregisterProperty(_intermediateCountdown);
            UnregisterProperty(_limitingTimePerTrip);
            UnregisterProperty(_grainGagePlotCount);
            UnregisterProperty(_plotCount);
            UnregisterProperty(_currentInterval);
            UnregisterProperty(_completedInterval);
            UnregisterProperty(_lastPlotStartedDeviceProperty);
            UnregisterProperty(_lastPlotCompleted);
            UnregisterProperty(_distanceFromLastTripProperty);
            UnregisterProperty(_tripLatitudeProperty);
            UnregisterProperty(_tripLongitudeProperty);
            UnregisterProperty(_tripTypeProperty);
            // Lets the next enable register everything again.
            _conditionalPropertiesRegistered = false;
            _logger.LogDebug("UnregisterConditionalProperties");
        }

        private DeviceProperty UnregisterProperty(DeviceProperty deviceProperty)
        {
            // Unregistration happens only when the attachment is a ComponentContainer; otherwise
            // the call does nothing.
            if (_gnssAttachment is ComponentContainer componentContainer)
            {
                componentContainer.UnregisterProperty(deviceProperty);
                componentContainer.UnregisterDiagnostic(deviceProperty);
                componentContainer.UnregisterDataSource(deviceProperty);
            }

            return deviceProperty;
        }

        private void UnsubscribeFromPlotsEvents()
        {
            // Removing handlers that are not subscribed has no effect, so this method can run in
            // any state.
            _fieldObserver.PlotEntered -= OnPlotEntered;
            _fieldObserver.PlotExited -= OnPlotExited;
            _fieldObserver.FieldExited -= OnFieldExited;
        }

        #region IDataSourceSimulation methods

        /// <summary>
        /// Only the TripType data source is answered; any other name returns null.
        /// </summary>
        public CycleValue GetCycleValue(IDataSourceProperty dataSource, int observer, int currentCycle, int range, int row)
        {
            if (dataSource.Name == nameof(TripType))
            {
                // Only GrainGage (time) cycles produce a value here. For the other types this returns null,
                // and TripType is still updated as a side effect.
                TripType = _heldLastTripType.ToString();

                if (_heldLastTripType == TypeOfTrip.GrainGage)
                {
                    return CycleValue.WithoutDependencies(TripType, dataSource.DevicePropertyUnits);
                }
            }
            return null;
        }

        public PlotValue GetPlotValue(IDataSourceProperty dataSource, int observer, int completedCycles, int range, int row)
        {
            // At plot level, DistanceFromLastTrip reports the attachment's whole PlotLength and
            // TripType reports the plot label. Any other name gives null.
            if (dataSource.Name == nameof(DistanceFromLastTrip))
            {
                return GrainGagePlotValue.WithoutDependencies(_gnssAttachment.PlotLength, DevicePropertyUnits.None);
            }
            else if (dataSource.Name == nameof(TripType))
            {
                return PlotValue.WithoutDependencies(Resource.Plot, DevicePropertyUnits.None);
            }

            return null;
        }

        #endregion

        private async Task ExitHarvest()
        {
            // Leaves harvest through the harvest screen manager's ReturnToMainMenu.
            await _serviceProvider.GetRequiredService<IHarvestScreenManager>().ReturnToMainMenu();
        }

        private double GetSpeedLimitInMetersPerSecond()
        {
            // Meters per second, from the trip distance over the limiting time in seconds. The
            // 1000d keeps the division in floating point; for example, 2.5 m over 11600 ms gives
            // 2.5 / 11.6 ≈ 0.216 m/s.
            return TripDistance / (LimitingTimePerTrip / 1000d);
        }
    }
}
