/*
 * Decides when each spray boom turns on and off as the machine drives through a field of plots, in
 * Auto mode from GNSS positions and in Manual mode from cycle requests. Enable subscribes to
 * device, map-provider, navigator and template events, and turning collection on loads the
 * treatment-to-boom map and hooks the field observer's position stream. Each position is processed
 * under _currentMapLock: it updates GpsPlot, detects plot entry or exit, decides booms from
 * distances measured from the plot entry point, and forwards positions to the sensor data manager.
 * A plot can overlap with the next one, and abort requests from the UI, a remote enter press or a
 * failed actuator pause spraying and finish the current plot early.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Gnss.Plugin;
using ELBELIA.Sprayer.Device.Actuators;
using ELBELIA.Sprayer.Device.Sensors;
using ELBELIA.Sprayer.Maps;
using ELBELIA.Sprayer.Properties;
using DorneBex.Core;
using SELVEREN.Common;
using SELVEREN.Common.Units;
using SELVEREN.Common.Core.Units;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using GARRINIX.Units;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;
using VcgResources = ELBELIA.Devices.VCG.Properties.Resources;

namespace ELBELIA.Sprayer.Device;

[Injectable(InjectAs.Singleton)]
[Injectable<ISprayController>(InjectAs.ForwardSingleton)]
public partial class SprayController : DeviceModule, ISprayController
{
    #region Constructor

    /// <summary>
    /// Trait-name prefix that WhenCustomizeTrait puts in front of ActiveSprayTreatmentId for the
    /// ActiveTreatmentsString data source, e.g. id "T1" gives "ActiveTreatment_T1".
    /// </summary>
    public const string ActiveTreatmentTraitPrefix = "ActiveTreatment_";

    /// <summary>
    /// When the heading differs from the AB-line heading by more than 45 degrees, a plot entry is
    /// ignored below this speed.
    /// </summary>
    private const double MinAngledDriveSpeedMpH = 0.95;

    /// <summary>
    /// Lower bound for _approachDistance, so the forward entry projection is never shorter than
    /// half a metre.
    /// </summary>
    private const double MinApproachDistanceMeters = 0.5;

    /// <summary>
    /// Below this speed the GPS plot is not updated, and booms that are spraying are switched off.
    /// </summary>
    private const double MinDriveSpeedMpH = 0.3;

    /// <summary>
    /// Extra milliseconds added to an actuator's transition time before waiting on a pending state
    /// gives up.
    /// </summary>
    private const int TimeoutMargin = 500;

    private readonly IAsyncDispatcher _asyncDispatcher;

    private readonly ILoggerFactory _loggerFactory;

    private readonly INavigator _navigator;

    private readonly ISensorDataManagerProvider _sensorDataManagerProvider;

    private readonly ITemplateContext _templateContext;

    private readonly ISprayerMapProvider _sprayerMapProvider;

    private readonly IViewModelLocator _viewModelLocator;

    private readonly IViewNavigation _viewNavigation;

    /// <summary>
    /// Plots that were aborted, each with its travel direction. They are sent to the sensor data
    /// manager on every position and cleared when the user resumes or exits after an abort.
    /// </summary>
    private readonly List<(PlotPosition plot, NavigationDirection direction)> _abortedPlots = new();

    /// <summary>
    /// Serialises every read and write of _abortRequestMsg, and the abort and plot-completion
    /// sequences that touch it.
    /// </summary>
    private readonly SemaphoreSlim _abortLock = new(1, 1);

    /// <summary>
    /// Keeps position processing from running at the same time as collection enable or disable,
    /// because both replace FieldObserver and the sensor data manager.
    /// </summary>
    private readonly SemaphoreSlim _currentMapLock = new(1, 1);

    /// <summary>
    /// Boom numbers that actually sprayed in the current plot. CompletePlot reports them through
    /// ActiveBooms and then empties the list.
    /// </summary>
    private readonly List<int> _currentPlotTreatmentBooms = new();

    /// <summary>
    /// Actuators whose TurnOn threw during the current plot. The value becomes true once the "no
    /// retry" warning has been logged. CompletePlot clears it, so retries are allowed again in the
    /// next plot.
    /// </summary>
    private readonly IDictionary<IVCGActuator, bool> _failedActuators = new Dictionary<IVCGActuator, bool>();

    /// <summary>
    /// Boom numbers started for an overlapped next plot. The list is cleared when a new overlap
    /// begins, and OnActuatorOnFailed uses it to abort only the next plot.
    /// </summary>
    private readonly List<int> _nextPlotTreatmentBooms = new();

    /// <summary>
    /// Measures how long overlap booms keep spraying into the next plot. Its elapsed time is
    /// carried into the next plot's SprayTime through _previousOverlapTime.
    /// </summary>
    private readonly Stopwatch _overlapTimer = new();

    /// <summary>
    /// Measures spray time for the current plot, from StartPlot, or from the last restart while
    /// booms had not reached their offsets, up to CompletePlot.
    /// </summary>
    private readonly Stopwatch _plotTimer = new();

    /// <summary>
    /// Actuators that have a time-based stop pending (StopOnTime). A true entry blocks a second
    /// turn-on within the plot. Removing an entry, which CompletePlot does, ends the pending timer
    /// early.
    /// </summary>
    private readonly IDictionary<IVCGActuator, bool> _timedActuator = new Dictionary<IVCGActuator, bool>();

    /// <summary>
    /// Set by AbortCycleAsync. While it is true, plot entry, plot exit and treatment invalidation
    /// are skipped, until ResumeFromAbort, ExitToMainMenu, or an abort that finds nothing to abort.
    /// </summary>
    private bool _aborted;

    /// <summary>
    /// Pending abort-confirmation notification. While it is shown and not dismissed, a remote enter
    /// press confirms the abort.
    /// </summary>
    private UserNotification _abortRequestMsg;

    /// <summary>
    /// Treatments chosen when the current plot started. InvalidateActiveTreatments uses them when
    /// no list is passed in.
    /// </summary>
    private IReadOnlyList<string> _activeTreatmentNames;

    /// <summary>
    /// Projection length for entry detection. DetermineGpsPlot recomputes it on every call.
    /// </summary>
    private double _approachDistance;

    /// <summary>
    /// Limits the "not mapped to an active boom" warning to once per plot; CompletePlot resets it.
    /// </summary>
    private bool _boomNotActiveForTreatmentLogged;

    /// <summary>
    /// Treatment name to boom number. A boom number of 0 or less means the treatment is not
    /// sprayed. Loaded from the map provider when collection is enabled.
    /// </summary>
    private IReadOnlyDictionary<string, int> _currentTreatmentMap;

    private ICycleButtonStateMachine _cycleButton;

    private ELBELIA.Devices.DeviceProperties.DevicePropertyGrouping _diagnosticsGroup;

    private IGnssAttachment _gnssAttachment;

    /// <summary>
    /// Backing field for GpsPlot. Assign through the property so the change event fires.
    /// </summary>
    private SpatialPlot _gpsPlot;

    /// <summary>
    /// Entry point projected ahead while approaching a plot, together with that plot. It is reused
    /// when the plot is entered at a point that does not look like a normal entry.
    /// </summary>
    private (Point2D, PlotPosition)? _lastProjectedEntryPoint;

    /// <summary>
    /// Plot reached by a row change while cycling. DeterminePlotEntry refuses to start it, and the
    /// field is cleared on a proper entry, field exit or abort.
    /// </summary>
    private SpatialPlot _lastRowChange;

    /// <summary>
    /// Ensures the horizontal-entry warning for _lastRowChange is logged only once.
    /// </summary>
    private bool _lastRowChangeLogged;

    /// <summary>
    /// True when the current pause came from AbortCycleAsync. ResumeSpray then keeps the waiting
    /// state chosen in the abort dialog.
    /// </summary>
    private bool _wasLastPauseTriggeredByAbort;

    private IReadOnlyList<string> _nextTreatments;

    /// <summary>
    /// Set when a plot has no usable treatment or ended early. It suppresses the "inactive boom"
    /// toast and is reset by StartPlot.
    /// </summary>
    private bool _noActiveTreatments;

    /// <summary>
    /// Blocks overlap treatment of the next plot. Reset on collection setup and on a resume that
    /// was not triggered by an abort.
    /// </summary>
    private bool _overlapAborted;

    /// <summary>
    /// Backward-projected entry point of the plot being overlapped, with that plot's position.
    /// InvalidatePlotEntryPoint consumes it when that plot becomes the started plot.
    /// </summary>
    private (Point2D, PlotPosition)? _overlappedEntryPoint;

    /// <summary>
    /// Set by PauseSpray. It stops new plots and overlap treatments from starting, but the current
    /// plot keeps running.
    /// </summary>
    private bool _pauseSprayingNewPlots;

    /// <summary>
    /// Overlap time, in ms, measured at the end of the previous plot and added to the next plot's
    /// SprayTime.
    /// </summary>
    private double _previousOverlapTime;

    /// <summary>
    /// Created only in Auto mode with attachment sensors enabled, so every use of it checks for
    /// null.
    /// </summary>
    private ISensorDataManager _sensorDataManager;

    /// <summary>
    /// While true, StartAutomaticPlot does nothing. It is cleared by the next GpsPlot change, a
    /// field exit or an abort, so spraying resumes only at a fresh plot.
    /// </summary>
    private bool _waitingForNextPlot;

    /// <summary>
    /// AbortCycleAsync sets this to false around its PauseSpray call, so that
    /// _wasLastPauseTriggeredByAbort survives the pause.
    /// </summary>
    private bool _resetAbortFlagOnPause = true;

    /// <summary>
    /// Validates every dependency, then subscribes to device and navigator events that stay
    /// attached for the object's lifetime. The per-session subscriptions are made only in
    /// EnableController.
    /// </summary>
    public SprayController(ISprayerDevice sprayerDevice, ISprayerMapProvider sprayerMapProvider,
        INavigator navigator, ISensorDataManagerProvider sensorDataManagerProvider, ITemplateContext templateContext, IViewNavigation viewNavigation,
        ILoggerFactory loggerFactory, IViewModelLocator viewModelLocator, IAsyncDispatcher asyncDispatcher) : base(
        loggerFactory)
    {
        SprayerDevice = sprayerDevice.ThrowIfNull(nameof(sprayerDevice));
        _sprayerMapProvider = sprayerMapProvider.ThrowIfNull(nameof(sprayerMapProvider));
        _navigator = navigator.ThrowIfNull(nameof(navigator));
        _sensorDataManagerProvider = sensorDataManagerProvider.ThrowIfNull(nameof(sensorDataManagerProvider));
        _templateContext = templateContext.ThrowIfNull(nameof(templateContext));
        _viewNavigation = viewNavigation.ThrowIfNull(nameof(viewNavigation));
        _loggerFactory = loggerFactory.ThrowIfNull(nameof(loggerFactory));
        _viewModelLocator = viewModelLocator.ThrowIfNull(nameof(viewModelLocator));
        _asyncDispatcher = asyncDispatcher.ThrowIfNull(nameof(asyncDispatcher));

        // Any GpsPlot change ends the wait that ResumeSpray or a mid-plot collection start set up,
        // so spraying begins at the next plot reached.
        NextPlotChanged += (_, _) => { DisableWaitingForNextPlot("Next plot reached after Toggle Spray Button was unpaused."); };

        SprayerDevice.SetupForCollection += OnSetupForCollection;
        SprayerDevice.GnssAttachmentChanged += OnGnssAttachmentChanged;
        _navigator.CurrentCollectorPieceChanged += OnCollectorPieceChanged;

        RegisterProperties();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Created on first access and reused by every diagnostic property in RegisterProperties.
    /// </summary>
    public ELBELIA.Devices.DeviceProperties.DevicePropertyGrouping DiagnosticsGroup => _diagnosticsGroup ??=
        new ELBELIA.Devices.DeviceProperties.DevicePropertyGrouping(SprayerDevice.Name, "Config", 2) {
            CategoryDisplayName = Resources.Applicator,
            GroupDisplayName = Resources.Config
        };

    public string ActiveBooms { get => GetPropertyValue<string>(); set => SetPropertyValue(value); }

    public string ActiveSprayTreatmentId { get => GetPropertyValue<string>(); set => SetPropertyValue(value); }

    public string ActiveTreatmentsString { get => GetPropertyValue<string>(); set => SetPropertyValue(value); }

    public Point2D CurrentPlotEntryPoint { get; set; }

    /// <summary>
    /// Plot found under the projected start position. The setter raises NextPlotChanged only when
    /// the range or row changes.
    /// </summary>
    public SpatialPlot GpsPlot
    {
        get => _gpsPlot;
        private set {
            var previous = _gpsPlot;
            _gpsPlot = value;

            // The comparison is made on PlotPosition, so a new SpatialPlot instance for the same
            // plot does not raise the event.
            if ((PlotPosition)previous != (PlotPosition)value) {
                RaiseNextPlotChanged(previous, _gpsPlot);
            }
        }
    }

    /// <summary>
    /// Plot last started by StartPlot. DeterminePlotEntry uses it to avoid restarting the same
    /// plot, and InvalidateGpsPlot uses it to detect overlap or a row change. Cleared on field exit
    /// or abort.
    /// </summary>
    public PlotPosition LastGpsPlotStarted { get; private set; }

    /// <summary>
    /// Plot used for the last treatment lookup. OnNavigatorPlotChanged clears it when the navigator
    /// moves elsewhere.
    /// </summary>
    public PlotPosition LastNavigatorPlotStarted { get; private set; }

    public int SprayTime { get => GetPropertyValue<int>(); set => SetPropertyValue(value); }

    /// <summary>
    /// Null whenever FieldObserver is null, so position handlers check it before doing any
    /// geometry.
    /// </summary>
    protected FieldCreator Field => FieldObserver?.FieldCreator;

    protected IFieldObserver FieldObserver { get; private set; }

    protected ISprayerDevice SprayerDevice { get; }

    #endregion

    #region Device

    /// <inheritdoc cref="IDeviceModule.DisplayName" />
    public override string DisplayName => Resources.Application_Controller;

    /// <inheritdoc cref="IDeviceModule.ModuleName" />
    public override string ModuleName => "ApplicationController";

    #region IEnableable

    public event EventHandler<DisabledEventArgs> Disabled;

    public event EventHandler<AsyncCancelEventArgs> Disabling;

    public event EventHandler<EnabledEventArgs> Enabled;

    public event EventHandler<AsyncCancelEventArgs> Enabling;

    /// <inheritdoc cref="IEnableable.Enable" />
    public async Task Enable()
    {
        // An Enabling subscriber may set Cancel, which leaves the controller disabled and raises
        // no Enabled event.
        var args = new AsyncCancelEventArgs();

        await Enabling.InvokeAsync(this, args);

        if (args.Cancel) {
            return;
        }

        IsEnabled = EnableController();

        if (IsEnabled) {
            await Enabled.InvokeAsync(this, new EnabledEventArgs(this));
        }
    }

    /// <inheritdoc cref="IEnableable.Disable" />
    public Task Disable()
    {
        return Disable(true);
    }

    /// <inheritdoc cref="IEnableable.Disable" />
    public async Task Disable(bool raiseDisableEvents)
    {
        var args = new AsyncCancelEventArgs();

        if (raiseDisableEvents) {
            await Disabling.InvokeAsync(this, args);

            if (args.Cancel) {
                return;
            }
        }

        // Removes every handler EnableController attached and drops the cycle button reference.
        // Pending actuator tasks are not stopped here.
        DisableController();

        IsEnabled = false;

        if (raiseDisableEvents) {
            await Disabled.InvokeAsync(this, new DisabledEventArgs(this));
        }
    }

    #endregion

    #region IDeviceModule

    /// <inheritdoc cref="IDeviceModule.DescriptionProvider" />
    public override IDescriptionProvider DescriptionProvider => null;

    #region IDevice

    #region IComponentObserver

    #region IComponentContainer

    #endregion

    #endregion

    #endregion

    #endregion

    #endregion

    #region Methods

    protected override Task DisableDiagnosticsCore()
    {
        return Task.CompletedTask;
    }

    protected void DisableController()
    {
        SprayerDevice.CollectionEnabledChanged -= WhenCollectionEnabledChanges;

        if (_cycleButton != null) {
            _cycleButton.AbortRequested -= WhenAbortCycleRequested;
            _cycleButton.StartButtonClicked -= WhenStartButtonClicked;
            _cycleButton = null;
        }

        _sprayerMapProvider.SettingChanged -= WhenSettingIsSaved;
        _sprayerMapProvider.StorageChanged -= WhenStorageManagerChanges;

        _navigator.PlotChanged -= OnNavigatorPlotChanged;

        _templateContext.CustomizeTrait -= WhenCustomizeTrait;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) {
            // Unsubscribes on dispose so the injected singletons stop calling back into this
            // instance.
            DisableController();
        }

        base.Dispose(disposing);
    }

    protected override Task EnableDiagnosticsCore()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Attaches the per-session handlers that DisableController removes. It has no failure path and
    /// returns true, which Enable stores in IsEnabled.
    /// </summary>
    private bool EnableController()
    {
        SprayerDevice.CollectionEnabledChanged += WhenCollectionEnabledChanges;

        _sprayerMapProvider.SettingChanged += WhenSettingIsSaved;
        _sprayerMapProvider.StorageChanged += WhenStorageManagerChanges;

        _navigator.PlotChanged += OnNavigatorPlotChanged;

        _templateContext.CustomizeTrait += WhenCustomizeTrait;

        return true;
    }

    protected override Task RefreshSettingsCore()
    {
        return Task.CompletedTask;
    }

    protected override Task SaveSettingsCore()
    {
        return Task.CompletedTask;
    }

    private void RaiseNextPlotAborted()
    {
        NextPlotAborted?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseSprayAborted()
    {
        SprayAborted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Also updates _approachDistance as a side effect. It is the alley length but at least 0.5 m,
    /// and outside the field bounds at least the plot length. Example: with a 1.5 m alley and 6 m
    /// plots it is 1.5 m inside the field and 6 m outside.
    /// </summary>
    private SpatialPlot DetermineGpsPlot(GnssPosition currentPosition)
    {
        _approachDistance = Math.Max(Field.PlotDimensions.AlleyLength, MinApproachDistanceMeters);

        if (!Field.FieldBounds.Contains(currentPosition)) {
            _approachDistance = Math.Max(_approachDistance, Field.PlotDimensions.Length);
        }

        return FieldObserver.FieldCreator[currentPosition];
    }

    /// <summary>
    /// Fetches the plot's treatments and drops those mapped to a boom of 0 or less. Unmapped names
    /// are kept, and so is every name when no map is loaded. An empty or null result clears the
    /// display string, turns off every boom and returns null. Otherwise the names are joined with
    /// "+", so ["A","B"] becomes "A+B".
    /// </summary>
    private async Task<IReadOnlyList<string>> GetAndActivateTreatmentsForPlot(PlotPosition currentPosition)
    {
        var treatments = (await GetTreatmentsForPlot(currentPosition))?
            .Where(t => _currentTreatmentMap == null || !_currentTreatmentMap.TryGetValue(t, out var boomNumber) || boomNumber > 0).ToArray();

        if (treatments == null || treatments.Length == 0) {
            ActiveTreatmentsString = null;

            TurnOffAllBooms();

            return null;
        }

        var compositeTreatmentString = treatments.Aggregate((aggregateString, treatment) => aggregateString + "+" + treatment);

        SetPropertyValue(nameof(ActiveTreatmentsString), compositeTreatmentString);

        return treatments;
    }

    /// <summary>
    /// Treatments come from the map stored under the current ActiveSprayTreatmentId. They are null
    /// or stale until InvalidateActiveTreatmentId has run.
    /// </summary>
    private Task<IReadOnlyList<string>> GetTreatmentsForPlot(PlotPosition currentPosition)
    {
        return _sprayerMapProvider.GetPlotTreatments(ActiveSprayTreatmentId, currentPosition);
    }

    private async Task InvalidateActiveTreatmentId()
    {
        ActiveSprayTreatmentId = await _sprayerMapProvider.GetActiveTreatmentId();
    }

    /// <summary>
    ///   Logic for selecting the proper spray treatment based off of a different treatment
    ///   overlapping a plot
    /// </summary>
    /// <param name="offsetPositions">The current offset positions of the boom</param>
    /// <param name="currentPlotEntryPoint">The entry point of the plot being sprayed</param>
    /// <param name="activeTreatments">The active treatment for the plot</param>
    /// <param name="isOverlapTreatment">True if continuing a treatment overlapping a plot</param>
    protected async internal Task InvalidateActiveTreatments(IOffsetPositions offsetPositions,
        Point2D currentPlotEntryPoint, IReadOnlyList<string> activeTreatments = null, bool isOverlapTreatment = false)
    {
        // An abort is handled by AbortCycleAsync, and any boom decisions made here would compete
        // with its shutdown.
        if (_aborted) {
            Logger.LogWarning("Cycle is being aborted. Abort active treatment invalidation.");

            return;
        }

        if (currentPlotEntryPoint == null) {
            Logger.LogError("Plot entry point was null. Cannot invalidate active treatments");

            return;
        }

        // Plot-exit checks pass no list, so they reuse the treatments chosen when the plot
        // started.
        activeTreatments ??= _activeTreatmentNames;

        // Both distances are measured from the plot entry point. The start lead position decides
        // when a boom reaches the plot, the stop lead position decides when it leaves it, and each
        // is compared with the boom's spacing behind the antenna.
        var distanceFromPlotEntry = GeoMath.GetDistance(currentPlotEntryPoint, offsetPositions.ProjectedStartLeadTimePosition);
        var distanceFromPlotEnd = GeoMath.GetDistance(currentPlotEntryPoint, offsetPositions.ProjectedStopLeadTimePosition);

        if (activeTreatments == null) {
            // Overlap calls never cut booms or finish the plot. Without overlap, booms are turned
            // off only when no overlap timing is running, so overlap spraying from the previous
            // plot continues.
            if (!isOverlapTreatment) {
                if (!_overlapTimer.IsRunning) {
                    TurnOffAllBooms();
                }

                _noActiveTreatments = true;
            }

            // The plot is finished once the stop position is past the plot length minus the
            // margin. With 6 m plots and a 0.2 m margin, that is beyond 5.8 m.
            if (distanceFromPlotEnd.Meters > Field.PlotDimensions.Length - FieldObserver.MarginOfError) {
                if (!isOverlapTreatment) {
                    Logger.LogDebug("Completing plot that had no active treatments");

                    _plotTimer.Stop();
                    _plotTimer.Reset();
                    CompleteAutomaticPlot(offsetPositions.ProjectedStopLeadTimePosition);
                }
            }

            return;
        }

        // anyActuatorsStillActive keeps the plot open, unmappedTreatmentCount can zero out the
        // spray time, and unresolvedBoomCount counts booms that have not yet reached the plot.
        var anyActuatorsStillActive = false;
        var booms = string.Empty;
        var unmappedTreatmentCount = 0;
        var unresolvedBoomCount = 0;

        foreach (var treatment in activeTreatments) {
            // The map must already be loaded here, because it is read without a null check. A
            // treatment with no entry counts toward the "never sprayed" test below.
            if (!_currentTreatmentMap.ContainsKey(treatment)) {
                Logger.LogError($"No treatment mapping found for '{treatment}'");
                unmappedTreatmentCount++;

                continue;
            }

            var boomNumber = _currentTreatmentMap[treatment];

            // A boom number of 0 or less means the treatment is deliberately not sprayed. Unlike
            // missing mappings, it is not counted as unmapped.
            if (boomNumber <= 0) {
                if (!_boomNotActiveForTreatmentLogged) {
                    Logger.LogWarning($"Treatment {treatment} is not mapped to an active boom");
                    _boomNotActiveForTreatmentLogged = true;
                }

                continue;
            }

            // A mapping to a boom the device does not have counts as unmapped. The toast appears
            // only while the plot still has active treatments, to avoid repeating it.
            if (!SprayerDevice.HasActiveBoom(boomNumber)) {
                if (!_noActiveTreatments) {
                    var message = string.Format(Resources.Treatment__0__is_mapped_to_an_inactive_boom__1___The_actuator_module_is_not_available__Was_it_removed_, treatment, boomNumber);
                    Logger.LogWarning(message);
                    ToastNotificationPost.SendWarning(message, string.Format(Resources.Boom__0__Unavailable, boomNumber));
                }

                unmappedTreatmentCount++;

                continue;
            }

            // Example: a spacing of 250 gives 2.5 m between the antenna reference and this boom.
            var totalBoomSpacing = SprayerDevice.GetTotalBoomSpacing(boomNumber) * 0.01; //Convert to meters

            //Determine distance from entry is accurate
            if (distanceFromPlotEntry.Meters < totalBoomSpacing - FieldObserver.MarginOfError) {
                if (isOverlapTreatment) {
                    continue;
                }

                // Only the first pending boom is logged each time this runs, so the log stays
                // readable at GNSS update rates.
                if (++unresolvedBoomCount == 1) {
                    Logger.LogDebug($"Treatment '{treatment}' is active for boom {boomNumber} but we have not reached the offset position. " +
                                    $"Expected distance of {totalBoomSpacing:N2} m, currently {distanceFromPlotEntry.Meters:N2} m");
                }

                // A boom that has not yet reached the plot still counts as active, so the plot is
                // not completed before it has sprayed.
                anyActuatorsStillActive = true;

                continue;
            }

            //We have already started this treatment
            var actuator = SprayerDevice.GetBoom(boomNumber);

            // The boom stays on while the stop distance is below plot length plus spacing minus
            // margin. Example: 6 m plot, 2.5 m spacing and 0.2 m margin give 8.3 m.
            if (distanceFromPlotEnd.Meters < Field.PlotDimensions.Length + totalBoomSpacing - FieldObserver.MarginOfError) {
                anyActuatorsStillActive = true;

                // Booms are recorded per plot, so CompletePlot reports only the booms that sprayed
                // the current plot, and overlap failures can be told apart.
                if (isOverlapTreatment) {
                    if (!_nextPlotTreatmentBooms.Contains(boomNumber)) {
                        _nextPlotTreatmentBooms.Add(boomNumber);
                    }
                } else {
                    if (!_currentPlotTreatmentBooms.Contains(boomNumber)) {
                        _currentPlotTreatmentBooms.Add(boomNumber);
                    }
                }

                booms += $"{actuator.DisplayName} ";

                //also if we dip below the minimum drive speed while spraying we will want to turn off actuators
                if (_gnssAttachment.AverageSpeed.MilesPerHour < MinDriveSpeedMpH) {
                    if (actuator.IsOn && !actuator.IsOffPending) {
                        Logger.LogWarning($"Stopping {actuator.Name} because speed ({_gnssAttachment.AverageSpeed.MilesPerHour:N2} mph) is less than {MinDriveSpeedMpH:N2}");
                    }

                    TurnOffActuatorFireAndForget(actuator);
                } else {
                    // The state is captured before the turn-on request, so the start-accuracy log
                    // below fires only for a fresh start. A boom already stopped by time is
                    // treated as started, so it is not reopened.
                    var startedOn = actuator.IsOn || actuator.IsOnPending || (SprayerDevice.StopOnTime && _timedActuator.ContainsKey(actuator));

                    TurnOnActuatorFireAndForget(actuator);

                    if (!startedOn) {
                        // Overshoot is how far past the start threshold the boom was switched.
                        // Example: entry 2.6 m, spacing 2.5 m and margin 0.2 m give 0.3 m, logged
                        // only above 0.4 m or when the position is more than 100 ms old.
                        var overShootMeters = distanceFromPlotEntry.Meters - (totalBoomSpacing - FieldObserver.MarginOfError);

                        if (overShootMeters > FieldObserver.MarginOfError * 2 || offsetPositions.AntennaPosition.GetElapsedTime().TotalMilliseconds > 100) {
                            Logger.LogInformation($"{actuator.Name} start was off by {overShootMeters:N3} m. Position was {offsetPositions.AntennaPosition.GetElapsedTime().TotalMilliseconds:N0} ms old");
                        }
                    }
                }

                if (isOverlapTreatment) {
                    Logger.LogDebug($"Starting boom {boomNumber} of an overlapped treatment");
                }

                continue;
            }

            // An overlap boom is expected to start, not stop, so this case is only logged and left
            // for the next plot's own invalidation.
            if (isOverlapTreatment) {
                Logger.LogError("Reached stopping point of overlapped plot??? HOW LONG IS YOUR SPRAYER???");

                continue;
            }

            // The stop is logged only when the boom was on, or when no booms are recorded as
            // active yet.
            if (actuator.IsOn || string.IsNullOrWhiteSpace(ActiveBooms)) {
                Logger.LogDebug($"Stopping boom {actuator.Name} after a distance of {distanceFromPlotEnd.Meters:N2} m from plot entry. Spacing offset {totalBoomSpacing}");
            }

            // The overlap timer runs only while driving through a plot boundary. Only then can the
            // next plot need the same boom, and the boom is then left open across the boundary.
            var sameTreatment = false;

            if (_overlapTimer.IsRunning) {
                sameTreatment = await DoesNextPlotRequireSameTreatment(boomNumber);
            }

            //If we are overlapping a plot and have the same spray treatment, we should not turn off the boom
            if (!sameTreatment) {
                // The earlier state decides whether this call actually stopped the boom, and only
                // then is the stop accuracy logged.
                var alreadyOff = actuator.IsOff || actuator.IsOffPending;

                TurnOffActuatorFireAndForget(actuator);

                if (!alreadyOff) {
                    // Overshoot past the stop threshold. Like the start case, it is logged only
                    // when above twice the margin or when the fix is more than 100 ms old.
                    var overShootMeters = distanceFromPlotEnd.Meters - (Field.PlotDimensions.Length + totalBoomSpacing - FieldObserver.MarginOfError);

                    if (overShootMeters > FieldObserver.MarginOfError * 2 || offsetPositions.AntennaPosition.GetElapsedTime().TotalMilliseconds > 100) {
                        Logger.LogWarning($"{actuator.Name} stop was off by {overShootMeters:N3} m. Position was {offsetPositions.AntennaPosition.GetElapsedTime().TotalMilliseconds:N0} ms old.\n" +
                                          $"Stop dist: {distanceFromPlotEnd.Meters:N2}m - spacing offset: {totalBoomSpacing:N2}m - plotLength: {Field.PlotDimensions.Length:N2}m");
                    }
                }
            } else {
                Logger.LogInformation($"Skipping OFF on boom {boomNumber} because next plot requires same treatment");
            }
        }

        // When every treatment is still short of its boom offset, the plot timer is restarted.
        // Spray time then counts from the moment booms can first be on, not from the moment the
        // plot was entered.
        if (unresolvedBoomCount == activeTreatments.Count && anyActuatorsStillActive) {
            Logger.LogDebug("Treatments are active but not yet reached offsets");

            _plotTimer.Restart();
        }

        // Joins display names, so "B1 B2 " becomes "B1 + B2".
        booms = booms.Trim().Replace(" ", " + ");

        //active booms is only cleared by completing a plot
        if (!isOverlapTreatment) {
            ActiveBooms = booms;

            if (!anyActuatorsStillActive) {
                // With no active boom, a stop position still inside the plot only marks the plot
                // as without treatments. Past the plot end, the plot is completed.
                if (distanceFromPlotEnd.Meters <= Field.PlotDimensions.Length - FieldObserver.MarginOfError) {
                    _noActiveTreatments = true;
                } else {
                    Logger.LogInformation($"Plot treatment '{ActiveTreatmentsString}' stopped at {offsetPositions} for position {_navigator.CurrentObserverPlot}");

                    // When every treatment was unmapped or its boom missing, restarting and then
                    // stopping the timer leaves zero elapsed time. CompletePlot then records only
                    // the carried-over overlap time.
                    if (unmappedTreatmentCount >= activeTreatments.Count) {
                        //If all of our treatments were not mapped, we should NOT add the time to the plot, it was NEVER SPRAYED
                        Logger.LogWarning("No treatments were active during this plot, resetting spray time");

                        _plotTimer.Restart();
                        _plotTimer.Stop();
                    }

                    CompleteAutomaticPlot(offsetPositions.ProjectedStopLeadTimePosition);
                }
            }
        } else {
            // Restarting on every call while nothing is active means the overlap time is measured
            // from the last active moment until CompletePlot stops the timer.
            if (!anyActuatorsStillActive) {
                //Start the overlap timer when none of our overlap treatments are active anymore so we can track how long we overlapped in total
                _overlapTimer.Restart();
            }

            if (!string.IsNullOrWhiteSpace(booms) && booms != ActiveBooms && !string.IsNullOrWhiteSpace(ActiveBooms)) {
                Logger.LogInformation($"Booms '{booms}' are active in addition to '{ActiveBooms}'");
            }
        }
    }

    /// <summary>
    /// Looks up the navigator's next plot and maps its treatments to boom numbers, ignoring
    /// unmapped names. Returns true only if one of them uses this boom. A missing next plot or
    /// missing treatments give false.
    /// </summary>
    private async Task<bool> DoesNextPlotRequireSameTreatment(int boomNumber)
    {
        var nextPlot = _navigator.PeekNext();

        if (nextPlot != null) {
            var nextTreatments = await GetTreatmentsForPlot(nextPlot);

            if (nextTreatments == null) {
                return false;
            }

            var nextBooms = nextTreatments
                .Where(nextTreatment => _currentTreatmentMap.ContainsKey(nextTreatment))
                .Select(nextTreatment => _currentTreatmentMap[nextTreatment]);

            if (nextBooms.Any(nextBoom => nextBoom == boomNumber)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    ///   Invalidates the current GPS and adjusted plots. For testing purposes only
    /// </summary>
    protected internal async Task InvalidatePosition(GnssPosition currentLocation)
    {
        // All offset, lead-time and boom positions for this fix are derived once here and passed
        // to every step below.
        IOffsetPositions offsetPosition = new OffsetPositions(currentLocation, _gnssAttachment.AverageSpeed, _gnssAttachment.Manager.CenterWidthOffsetProperty.UnitValue, _gnssAttachment.LengthOffsetProperty.UnitValue,
            Field, SprayerDevice, _navigator);

        // GpsPlot is kept current even when collection is off, so it is already correct when
        // collection starts.
        await InvalidateGpsPlot(offsetPosition);

        if (!SprayerDevice.CollectionEnabled) {
            return;
        }

        // While the machine is cycling, only the exit of the current plot is evaluated. Otherwise
        // only the entry of a new plot is.
        if (!_aborted) {
            if (SprayerDevice.IsCycling) {
                await DeterminePlotExit(offsetPosition);
            } else {
                await DeterminePlotEntry(offsetPosition);
            }
        }

        // A copy is built so the current and overlapped plots can be reported as aborted without
        // being stored in _abortedPlots.
        var abortedPlots = new List<(PlotPosition plot, NavigationDirection direction)>(_abortedPlots);

        if (SprayerDevice.IsCycling) {
            abortedPlots.Add((_navigator.CurrentObserverPlot, _navigator.CurrentPrimaryDirection));
        }

        if (_overlappedEntryPoint?.Item2 != null) {
            abortedPlots.Add((_overlappedEntryPoint.Value.Item2, _navigator.CurrentPrimaryDirection));
        }

        // Pausing or waiting also pauses the sensor data manager's tripping, so data is not
        // recorded for plots that are not being sprayed.
        var shouldPauseForTripping = _pauseSprayingNewPlots || _waitingForNextPlot;

        _sensorDataManager?.InvalidateDataPlots(offsetPosition, _navigator.CurrentObserverPlot, _navigator.CurrentPrimaryDirection, shouldPauseForTripping,
            abortedPlots);
    }

    /// <summary>
    /// Updates GpsPlot from the projected start position. While cycling, it also starts overlap
    /// treatment when a new range is entered and warns on row changes. It resets the started-plot
    /// tracking when the machine leaves the field.
    /// </summary>
    private async Task InvalidateGpsPlot(IOffsetPositions offsetPositions)
    {
        //When GPS speed is 0 (which is common with L1 due to GGA and no RMC sentence), the position does not move, causing projected position
        //to be exactly the same, regardless of TrueHeading. Another plot could be entered after a horizontal row transition.
        if (offsetPositions.AntennaPosition?.Speed is null || offsetPositions.AntennaPosition.Speed.Value.MilesPerHour < MinDriveSpeedMpH) {
            return;
        }

        var nextPlot = DetermineGpsPlot(offsetPositions.ProjectedStartLeadTimePosition);

        // A null lookup keeps the previous GpsPlot. Gaps between plots therefore do not raise
        // NextPlotChanged.
        if (nextPlot != null && !nextPlot.Equals(GpsPlot)) {
            GpsPlot = nextPlot;
        }

        if (GpsPlot is not null && SprayerDevice.IsCycling) {
            //Overlapping into a new plot?
            if (LastGpsPlotStarted.Range != GpsPlot.Range && GpsPlot.Geometry.Contains(offsetPositions.ProjectedStartLeadTimePosition)) {
                if (!_overlapAborted && !_pauseSprayingNewPlots) {
                    await InvalidateOverlapTreatment(offsetPositions, offsetPositions.ProjectedStartLeadTimePosition);
                }
            } else if (LastGpsPlotStarted.Row != GpsPlot.Row) {
                //Something weird, we changed rows without the AB line. This will also happen when horizontal plot to plot is done to getting back to a plot 
                //in cleanup or in testing mode and the previous row change is ignored.
                if (_lastRowChange == null || _lastRowChange.ToString() != GpsPlot.ToString()) {
                    _lastRowChange = GpsPlot;
                    _lastRowChangeLogged = false;

                    Logger.LogWarning("GPS changed from row {Row} to {CurrentRow} ({CurrentPlot}). Horizontal row to row navigation is not expected", LastGpsPlotStarted.Row, GpsPlot.Row, GpsPlot);
                }
            }
        }

        // The field counts as exited only when the projected start, the last boom and the antenna
        // are all outside its bounds.
        if (!Field.FieldBounds.Contains(offsetPositions.ProjectedStartLeadTimePosition) &&
            !Field.FieldBounds.Contains(offsetPositions.LastBoomPosition) &&
            !Field.FieldBounds.Contains(offsetPositions.AntennaPosition)) {
            // Reset only when not cycling, so a plot in progress is not forgotten. Afterwards,
            // re-entering the same plot can start it again.
            if (LastGpsPlotStarted != null && !SprayerDevice.IsCycling) {
                Logger.LogInformation("Field exited at {Position}", offsetPositions.ProjectedStartLeadTimePosition);

                LastGpsPlotStarted = null;
                _lastRowChange = null;
                LastNavigatorPlotStarted = null;                
            }

            DisableWaitingForNextPlot("Field exited.");
        }
    }

    /// <summary>
    /// True when at least one treatment for the plot maps to a positive boom number that the device
    /// actually has. A plot with no treatments gives false.
    /// </summary>
    private async Task<bool> HasTreatmentMapping(PlotPosition plot)
    {
        var treatments = await GetTreatmentsForPlot(plot) ?? Array.Empty<string>();

        foreach (var treatment in treatments) {
            if (_currentTreatmentMap.TryGetValue(treatment, out var boomNumber) && boomNumber > 0) {
                if (SprayerDevice.HasActiveBoom(boomNumber)) {
                    return true;
                }
            }
        }

        return false;
    }
    
    /// <summary>
    ///   Invalidates and determines if a new plot is entered. If the tripple plot size is too small
    ///   this may not detect the entry point until it is too late
    /// </summary>
    private async Task DeterminePlotEntry(IOffsetPositions offsetPositions)
    {
        // Nothing can be entered before a plot has been found under the projected position.
        if (ReferenceEquals(GpsPlot, null)) {
            return;
        }

        // Same range and row as the last started plot means this entry has already been handled.
        if (LastGpsPlotStarted is not null && LastGpsPlotStarted.Range == GpsPlot.Range && LastGpsPlotStarted.Row == GpsPlot.Row) {
            return;
        }

        // A plot reached by a sideways row change would start with a wrong entry point, so it is
        // skipped until a proper entry clears _lastRowChange.
        if (_lastRowChange is not null && _lastRowChange.PlotKey.Equals(GpsPlot.PlotKey)) {
            if (!_lastRowChangeLogged) {
                Logger.LogWarning("The next plot ({Plot}) was entered horizontally. It will not be used to trigger a tripped plot entry", GpsPlot);

                _lastRowChangeLogged = true;
            }

            return;
        }
        
        // Plots with nothing to spray never start. The navigator is advanced past such a plot only
        // when the GPS plot matches the navigator's current plot and, if a sensor data manager
        // exists, its last boom is also in that plot.
        if (!await HasTreatmentMapping(GpsPlot)) {
            if (GpsPlot == _navigator.CurrentObserverPlot && (_sensorDataManager == null || _sensorDataManager.BoomPositions.Last().CurrentPlot == _navigator.CurrentObserverPlot)) {
                await _navigator.MoveToNextLocation();
            }

            //A plot without a mapped treatment never starts a new plot
            return;
        }

        if (GpsPlot.Geometry.Contains(offsetPositions.ProjectedStartLeadTimePosition)) {
            _lastRowChange = null;

            //If our heading is not worthy of projecting, check to make sure I don't see the candidate plot from my track
            if (offsetPositions.AntennaPosition.TrueHeading is not null) {
                // With a null position, GetHeading is called for the expected travel heading,
                // which is compared with the measured one within 45 degrees. A large difference
                // below 0.95 mph is treated as turning or crossing, not entering.
                var expectedHeading = OffsetPositions.GetHeading(null, Field, _navigator);

                if (!GeoMath.AreWithinTolerance(expectedHeading, offsetPositions.AntennaPosition.TrueHeading.Value, 45)) {
                    Logger.LogWarning("Expected heading was {Expected:N1} but current heading is {Current:N1}", expectedHeading,
                        offsetPositions.AntennaPosition.TrueHeading);

                    if (offsetPositions.AntennaPosition.Speed is { } speed && (speed.MilesPerHour < MinAngledDriveSpeedMpH)) {
                        Logger.LogWarning("Traveling too slow to consider plot entry valid since the heading is so different");
                        
                        return;
                    }
                }
            }

            // Sets CurrentPlotEntryPoint, which StartAutomaticPlot and every later exit check
            // measure distances from.
            InvalidatePlotEntryPoint(offsetPositions);
            
            await StartAutomaticPlot(GpsPlot, offsetPositions, CurrentPlotEntryPoint);
        } else {
            //If we don't project from the start of the plot then we only want to use our LastOperator position from the last line. The reason being is that we do not know if 
            //our current position is at the end of the plot or our last location before we object end.
            var plotProjectedEntryPoint = FindProjectedEntryPoint(GpsPlot, offsetPositions.ProjectedStartLeadTimePosition, out var distance);

            // Example: with a 0.2 m margin, a crossing 0.15 m ahead starts the plot now rather
            // than on the next fix.
            if (Math.Abs(distance.Meters) < FieldObserver.MarginOfError) {
                //If we are close enough we want to just assume we are entering
                Logger.LogDebug($"Projected plot entry was close enough to consider {GpsPlot} entered");

                CurrentPlotEntryPoint = plotProjectedEntryPoint;

                await StartAutomaticPlot(GpsPlot, offsetPositions, CurrentPlotEntryPoint);
            } else {
                if (plotProjectedEntryPoint != null) {
                    //This will allow us to be smart about detecting the start of a plot even if we missed it slightly
                    _lastProjectedEntryPoint = (plotProjectedEntryPoint, new PlotPosition(GpsPlot.Range, GpsPlot.Row));
                }
            }
        }
    }

    /// <summary>
    ///   Determines the end of the plot
    /// </summary>
    /// <param name="currentPosition"></param>
    private Task DeterminePlotExit(IOffsetPositions currentPosition)
    {
        return InvalidateActiveTreatments(currentPosition, CurrentPlotEntryPoint);
    }

    /// <summary>
    /// Chooses the entry point for a plot whose start position is already inside. First choice is
    /// the remembered forward projection if within margin plus 0.2 m. Next is the overlap entry
    /// point, which is used whatever its distance and then cleared. Otherwise the entry is
    /// projected from the device position.
    /// </summary>
    private void InvalidatePlotEntryPoint(IOffsetPositions offsetPositions)
    {
        var entryPointFound = false;

        if (_lastProjectedEntryPoint?.Item2.Range == GpsPlot.Range && _lastProjectedEntryPoint?.Item2.Row == GpsPlot.Row) {
            var dist = GeoMath.GetDistance(_lastProjectedEntryPoint.Value.Item1, offsetPositions.ProjectedStartLeadTimePosition);

            //Check if our projected entry point is within a margin of error from our current position
            if (dist.Meters < FieldObserver.MarginOfError + 0.2) {
                //This means we have traveled from our entry point horizontally into this plot and
                //didn't properly enter using the AB line method
                CurrentPlotEntryPoint = _lastProjectedEntryPoint.Value.Item1;
                entryPointFound = true;

                Logger.LogDebug("Entered plot {Plot} at position {Position}. {Distance:N2} m from entry point {Entry}", GpsPlot, offsetPositions.ProjectedStartLeadTimePosition, dist.Meters,
                    CurrentPlotEntryPoint);
            } else {
                Logger.LogWarning("The previously projected entry point {Point} was {Distance:N2} m away from current position and will not be used as the plot entry point",
                    _lastProjectedEntryPoint, dist.Meters);
            }
        } else if (_overlappedEntryPoint?.Item2.Range == GpsPlot.Range && _overlappedEntryPoint?.Item2.Row == GpsPlot.Row) {
            var dist = GeoMath.GetDistance(_overlappedEntryPoint.Value.Item1, offsetPositions.ProjectedStartLeadTimePosition);
            
            Logger.LogWarning("Using the previously determined entry point {Point} for plot {PlotKey} which was {Distance:N2} m away", _overlappedEntryPoint, GpsPlot.PlotKey,
                dist.Meters);

            entryPointFound = true;

            //This means we have traveled from our entry point horizontally into an overlapped plot and
            //didn't properly enter using the AB line method
            CurrentPlotEntryPoint = _overlappedEntryPoint.Value.Item1;
            _overlappedEntryPoint = null;
        }

        // The fallback projects forward by a plot length only if the device itself is not yet
        // inside the plot. It projects backward if that finds nothing, and uses the current
        // projected start as a last resort.
        if (!entryPointFound) {
            Logger.LogDebug($"Plot entry for {GpsPlot} could not be determined through the traditional projection method");

            var projectedEntryPoint = default(Point2D);
            var distance = default(GeoDistance);

            if (!GpsPlot.Geometry.Contains(offsetPositions.DevicePosition)) {
                projectedEntryPoint = FindProjectedEntryPoint(GpsPlot, offsetPositions.DevicePosition, false, Field.PlotDimensions.Length, out distance);
            }

            if (projectedEntryPoint == null) {
                projectedEntryPoint = FindProjectedEntryPoint(GpsPlot, offsetPositions.DevicePosition, true, Field.PlotDimensions.Length, out distance);
            } else {
                distance = default;
            }

            if (projectedEntryPoint == null) {
                Logger.LogError("Plot {Plot} was already entered when we arrived at position {Position}. Unknown entry point. Using current position as plot entry point",
                    GpsPlot, offsetPositions.ProjectedStartLeadTimePosition);

                CurrentPlotEntryPoint = offsetPositions.ProjectedStartLeadTimePosition;
            } else {
                Logger.LogInformation("Assuming the entry point was at the previous position {Lat}, {Lon} which is {Distance:N2} m away",
                    projectedEntryPoint.Y, projectedEntryPoint.X, distance.Meters);

                CurrentPlotEntryPoint = projectedEntryPoint;
            }
        }
    }

    /// <summary>
    /// Projects by the current approach distance plus 0.1 m, so an edge lying exactly at the
    /// approach distance still intersects.
    /// </summary>
    private Point2D FindProjectedEntryPoint(SpatialPlot nextPlot, GnssPosition currentPosition, out GeoDistance distance, bool projectBack = false)
    {
        return FindProjectedEntryPoint(nextPlot, currentPosition, projectBack, _approachDistance + 0.1, out distance);
    }

    /// <summary>
    /// Casts a segment from the position along the heading, reversed when projecting back, and
    /// intersects it with the plot's bottom and top edges. The nearest crossing is returned, or
    /// null if there is none.
    /// </summary>
    private Point2D FindProjectedEntryPoint(SpatialPlot nextPlot, GnssPosition currentPosition, bool projectBack, double endPointMeterDistance, out GeoDistance distance)
    {
        Point2D projectedEntryPoint = null;

        var angle = OffsetPositions.GetHeading(currentPosition, Field, _navigator);

        if (projectBack) {
            angle += 180;
        }

        //Calculate projected position to end of plot out of reach
        var projectedPosition = GeoMath.GetDestinationCoordinate(currentPosition, angle, endPointMeterDistance);

        // The field length is the starting "closest" value, so crossings farther than the whole
        // field are never accepted, and it becomes the reported distance when nothing is found.
        var closestPointDist = Field.FieldLength;

        //Determine shortest distance from TL to TR or BL to BR line
        for (var i = 0; i < 2; i++) {
            Point2D start;
            Point2D end;

            if (i == 1) {
                start = nextPlot.TopLeft;
                end = nextPlot.TopRight;
            } else {
                start = nextPlot.BottomLeft;
                end = nextPlot.BottomRight;
            }

            var intersect = GeoMath.FindIntersection(currentPosition, projectedPosition, start, end, out _, out var segmentsIntersect);

            if (intersect != null && segmentsIntersect) {
                distance = GeoMath.GetDistance(intersect, currentPosition);

                if (distance < closestPointDist) {
                    closestPointDist = distance;
                    projectedEntryPoint = intersect;
                }
            }
        }

        distance = closestPointDist;

        // A NaN distance makes every "close enough" comparison false, so a heading taken from the
        // AB line never starts a plot on its own.
        if (!currentPosition.TrueHeading.HasValue) {
            Logger.LogWarning("Used AB line heading {Heading} because the current position did not contain a heading", angle);
            distance = new GeoDistance(double.NaN);
        }

        return projectedEntryPoint;
    }

    /// <summary>
    /// In Auto mode the cycle button's abort needs confirmation. In Manual mode it toggles the
    /// cycle like any other cycle request.
    /// </summary>
    private void WhenAbortCycleRequested(object sender, EventArgs e)
    {
        if (SprayerDevice.SprayMode == SprayMode.Auto) {
            ShowAbortRequestMessage();
        } else {
            HandleManualCycle().SafeFireAndForget();
        }
    }

    #endregion

    #region Plot Tracking Methods

    /// <summary>
    /// Returns early when disabled or when the fix is null. Otherwise it processes the fix under
    /// _currentMapLock and skips it until the field observer, field and GNSS attachment all exist.
    /// </summary>
    private async void WhenAdjustedPositionChanges(object sender, FieldLocationEventArgs e)
    {
        if (!IsEnabled) {
            return;
        }

        if (e.Location == null) {
            //When we are rebuilding the lightbar during tripped mode, the adjusted position present's itself to us as null
            return;
        }

        await e.HandleAsync(async () => {
            using var _ = await _currentMapLock.WaitAsyncAsDisposable();

            if (FieldObserver == null) {
                return;
            }

            if (Field == null) {
                return;
            }

            if (_gnssAttachment == null) {
                return;
            }

            await InvalidatePosition(e.Location);
        });
    }

    /// <summary>
    /// Runs under _currentMapLock, so no position is being processed while the sensor data manager
    /// and field observer are torn down. The _cycleButton reference is kept, unlike in
    /// DisableController.
    /// </summary>
    private async Task WhenCollectionDisables()
    {
        using var _ = await _currentMapLock.WaitAsyncAsDisposable();

        if (_sensorDataManager != null) {
            await _sensorDataManager.DisposeAsync();
            _sensorDataManager = null;
        }

        _abortRequestMsg?.Dismiss();

        if (FieldObserver != null) {
            FieldObserver.AdjustPositionChanged -= WhenAdjustedPositionChanges;
        }

        FieldObserver = null;

        if (_cycleButton != null) {
            _cycleButton.AbortRequested -= WhenAbortCycleRequested;
            _cycleButton.StartButtonClicked -= WhenStartButtonClicked;
        }
    }

    private async void WhenCollectionEnabledChanges(object sender, CollectionEnabledChangedArgs e)
    {
        // A single handler covers both directions of the collection flag.
        await e.HandleAsync(async () => { await (e.NewValue ? WhenCollectionEnables() : WhenCollectionDisables()); });
    }

    /// <summary>
    /// Attaches the cycle button, loads the treatment map and clears the pause and wait flags.
    /// Without a GNSS attachment it switches to Manual. In Auto mode, under _currentMapLock, it
    /// connects the field observer's position stream and creates the sensor data manager if
    /// attachment sensors are enabled.
    /// </summary>
    private async Task WhenCollectionEnables()
    {
        _cycleButton = _viewModelLocator.GetViewModel<ICycleButtonStateMachine>(MirusViewContext.Harvest);
        _cycleButton.AbortRequested += WhenAbortCycleRequested;
        _cycleButton.StartButtonClicked += WhenStartButtonClicked;

        _currentTreatmentMap = await _sprayerMapProvider.GetTreatmentMapping(ActiveSprayTreatmentId);

        //I need to reset these in case we entered mid boom
        _waitingForNextPlot = false;
        _pauseSprayingNewPlots = false;

        if (SprayerDevice.GnssAttachment == null) {
            SprayerDevice.SprayMode = SprayMode.Manual;
        }

        if (SprayerDevice.SprayMode == SprayMode.Auto) {
            using var _ = await _currentMapLock.WaitAsyncAsDisposable();

            // Entry and exit distances here are measured from the antenna position, so the trip
            // origin is forced to match.
            if (_gnssAttachment.TripOrigin != TripOrigin.AntennaPosition) {
                Logger.LogWarning("Auto adjusting the trip origin to be the antenna position. Required for current sprayer algorithm.");
                _gnssAttachment.TripOrigin = TripOrigin.AntennaPosition;
            } 

            if (FieldObserver != null) {
                Logger.LogError("Existing field observer when collection enabled");
                FieldObserver.AdjustPositionChanged -= WhenAdjustedPositionChanges;
            }

            FieldObserver = _gnssAttachment.FieldObserver;

            var currentLocation = FieldObserver.InterpolatedPosition;

            if (currentLocation != null) {
                var offsetPositions = new OffsetPositions(currentLocation, _gnssAttachment.AverageSpeed, _gnssAttachment.Manager.CenterWidthOffsetProperty.UnitValue, _gnssAttachment.LengthOffsetProperty.UnitValue,
                    Field, SprayerDevice, _navigator);

                var gpsPlot = DetermineGpsPlot(offsetPositions.ProjectedStartLeadTimePosition);

                // Starting inside a plot sets the wait after GpsPlot is assigned. The assignment
                // raises NextPlotChanged, which clears the flag, so the opposite order would leave
                // the plot to be sprayed partway through.
                if (gpsPlot != null) {
                    GpsPlot = gpsPlot;
                    _waitingForNextPlot = true;
                }
            }

            FieldObserver.AdjustPositionChanged += WhenAdjustedPositionChanges;

            // The field observer's estimated plot position is detached from the offset longitude
            // source, and its trait is deleted so it is not stored with the sprayer data.
            _gnssAttachment.OffsetLongitudeDatasource.UnregisterDependency(nameof(IFieldObserver.EstimatedPlotPosition));

            await _sprayerMapProvider.DeleteTrait($"{SprayerDevice.CollectionVerbage} {nameof(IFieldObserver.EstimatedPlotPosition)}");

            if (SprayerDevice.EnableAttachmentSensors) {
                _sensorDataManager = _sensorDataManagerProvider.CreateSensorDataManager(SprayerDevice.PressureProperty, SprayerDevice.BoomSensorDataList,
                    SprayerDevice.ActiveBoomCount, _sprayerMapProvider, Field.PlotDimensions, _templateContext, LoggerFactory);
            }
        }
    }

    private void OnCollectorPieceChanged(object sender, CurrentCollectorPieceChangedEventArgs e)
    {
        if (!SprayerDevice.CollectionEnabled) {
            return;
        }

        if (!e.IsLocationChange) {
            return;
        }

        // Only moves to another location reset the sensor debounce, and only while collecting.
        _sensorDataManager?.ResetDebounce();
    }

    private void OnGnssAttachmentChanged(object sender, ValueChangedEventArgs<IGnssAttachment> e)
    {
        _gnssAttachment = e.NewValue;
    }

    private void OnNavigatorPlotChanged(object sender, PlotChangedEventArgs e)
    {
        // A navigator move to a different plot clears the last started plot, so the next
        // StartAutomaticPlot uses the navigator plot again instead of peeking ahead.
        if (e.CurrentObserverPlot == LastNavigatorPlotStarted) {
            return;
        }

        LastNavigatorPlotStarted = null;
    }

    private void OnSetupForCollection(object sender, EventArgs e)
    {
        // Every boom is turned off and overlap is allowed again before a new collection. Trip
        // tracking is turned off only when a field observer exists.
        TurnOffAllBooms();

        _overlapAborted = false;

        if (SprayerDevice.GnssAttachment?.FieldObserver == null) {
            return;
        }

        //Stop tracking is only used when collection is enabled
        SprayerDevice.GnssAttachment.FieldObserver.TripTrackingEnabled = false;
    }

    private async void WhenSettingIsSaved(object sender, SettingChangedEventArgs e)
    {
        // Only a change of the active treatment id matters here.
        if (!e.Name.Equals("SprayTreatmentId")) {
            return;
        }

        await e.HandleAsync(async () => {
            await InvalidateActiveTreatmentId();
        });
    }

    private void WhenStartButtonClicked(object sender, EventArgs e)
    {
        if (SprayerDevice.SprayMode == SprayMode.Auto) {
            // In Auto mode the button is hidden until StartPlot shows it again for a running plot.
            _cycleButton.IsVisible = false;
        }
    }

    private async void WhenStorageManagerChanges(object sender, AsyncEventArgs e)
    {
        if (!_sprayerMapProvider.IsStorageLoaded) {
            return;
        }

        // The old GpsPlot may refer to the previous storage, so it is dropped before the treatment
        // id is reloaded.
        GpsPlot = null;

        await e.HandleAsync(async () => { await InvalidateActiveTreatmentId(); });
    }

    /// <summary>
    /// Renames traits of this controller's data sources and their dependencies so each is stored
    /// per treatment id. With id "T1", ActiveTreatmentsString becomes "ActiveTreatment_T1" and
    /// SprayTime becomes "T1 SprayTime". Other handlers' results are respected.
    /// </summary>
    private void WhenCustomizeTrait(object sender, DevicePropertyTraitCustomizationEventArgs e)
    {
        if (e.Handled) {
            return;
        }

        foreach (var property in DataSources) {
            if (property.Equals(e.DeviceProperty)) {
                e.Handled = true;
                e.IsRepetitive = true;

                if (property.Name.Equals(nameof(ActiveTreatmentsString))) {
                    e.DisplayName = ActiveSprayTreatmentId;
                    e.Name = ActiveTreatmentTraitPrefix + ActiveSprayTreatmentId;
                } else {
                    e.DisplayName = ActiveSprayTreatmentId + " " + property.DisplayName;
                    e.Name = ActiveSprayTreatmentId + " " + property.Name;
                }

                break;
            }

            if (property.Dependencies != null) {
                foreach (var dependency in property.Dependencies) {
                    if (dependency.Equals(e.DeviceProperty)) {
                        e.Handled = true;
                        e.IsRepetitive = true;

                        e.DisplayName = ActiveSprayTreatmentId + " " + dependency.DisplayName;
                        e.Name = ActiveSprayTreatmentId + " " + dependency.Name;

                        return;
                    }
                }
            }
        }
    }

    #endregion

    #region Sensor Manager Methods

    public Task WaitForSensorDataToSave(CancellationToken cancellationToken)
    {
        // With no sensor data manager there is nothing to save, so a completed task is returned.
        return _sensorDataManager?.AwaitDataSave(cancellationToken) ?? Task.CompletedTask;
    }

    #endregion

    #region Handle Cycle Abort

    /// <summary>
    ///   Shows a message asking if they would like to abort the current application cycle because
    ///   some unknown problem has arised.
    /// </summary>
    private void ShowAbortRequestMessage()
    {
        // The lock keeps this from replacing a message that CancelAbort, AbortCycleAsync or
        // CompleteAutomaticPlot is clearing at the same moment.
        using var _ = _abortLock.WaitAsDisposable();

        if (_abortRequestMsg != null) {
            Logger.LogWarning("Previous abort messages was not cleaned properly");
        }

        _abortRequestMsg = UserNotificationPost.SendError(Resources.Would_you_like_to_abort_the_current_application_cycle, Resources.Abort_Application_Cycle,
            NotificationAction.ForAction(() => { AbortCycleFireAndForget(); }, Resources.Abort, true),
            NotificationAction.ForAction(CancelAbort, Resources.Cancel, true));
    }

    /// <summary>
    ///   Handles abort messages from remote enter key presses
    /// </summary>
    public void WhenRawCanDataReceived(object sender, CanDataReceivedEventArgs args)
    {
        // Only a remote enter press sent by the cab master is accepted. The 0x7F mask removes the
        // top bit of the command id before it is compared.
        if (!(args.Data.Sender == WellKnownAddress.CabMaster && (args.Data.CommandId & 0x7F) == (int)WellKnownCommand.RemoteEnterButtonPress)) {
            return;
        }

        if (!SprayerDevice.CollectionEnabled) {
            Logger.LogWarning("Received remote enter press but collection was not enabled");

            return;
        }

        HandleRemoteEnterPress();
    }

    private void HandleRemoteEnterPress()
    {
        // A confirmation that is still open is answered by the same remote button.
        if (_abortRequestMsg?.IsDismissed is false) {
            Logger.LogInformation("Cycle abort confirmed via remote enter press");
            ToastNotificationPost.SendWarning(Resources.Application_cycle_aborted_via_remote_enter_press, Resources.Application_Cycle_Aborted);

            AbortCycleFireAndForget();

            return;
        }

        //This should only ever trigger abort message in Auto
        if (SprayerDevice.SprayMode == SprayMode.Auto) {
            if (SprayerDevice.IsCycling) {
                Logger.LogInformation("Cycle abort request triggered by remote enter press");

                ShowAbortRequestMessage();
            } else {
                Logger.LogWarning("Ignoring remote enter press in Auto mode, because Applicator is not currently cycling.");
            }
        } else {
            Logger.LogInformation("Remote enter cycle request");

            SprayerDevice.RequestCycle();
        }
    }

    /// <summary>
    ///   Clears the abort request because the cycle was cancelled. Will not abort the cycle
    /// </summary>
    private void CancelAbort()
    {
        // Dismissing and clearing under the lock keeps a remote enter press from confirming a
        // dialog the user has just cancelled.
        _abortLock.Wait();

        try {
            if (_abortRequestMsg?.IsDismissed == false) {
                _abortRequestMsg.Dismiss();
            }

            _abortRequestMsg = null;
        } finally {
            _abortLock.Release();
        }
    }

    /// <summary>
    ///   Aborts the current cycle
    /// </summary>
    private async Task AbortCycleAsync()
    {
        Logger.LogWarning("Aborting cycle");

        // Set before the lock is taken, so position processing stops deciding booms immediately.
        _aborted = true;

        // The current plot and any overlapped plot are recorded as aborted for the sensor data
        // manager.
        _abortedPlots.Add((_navigator.CurrentObserverPlot, _navigator.CurrentPrimaryDirection));

        if (_overlappedEntryPoint.HasValue) {
            _abortedPlots.Add((_overlappedEntryPoint.Value.Item2, _navigator.CurrentPrimaryDirection));
        }

        LastNavigatorPlotStarted = null;

        await Task.Run(async () => {
            await _abortLock.WaitAsync();

            try {
                if (_abortRequestMsg?.IsDismissed == false) {
                    _abortRequestMsg.Dismiss();
                }

                _abortRequestMsg = null;

                // If the plot finished before the abort was confirmed, the abort is undone and the
                // user is told it came too late.
                if (!SprayerDevice.IsCycling && !SprayerDevice.IsPlotInProgress) {
                    _aborted = false;
                    _abortedPlots.Clear();
                    ToastNotificationPost.SendWarning(Resources.Application_cycle_already_completed_and_was_not_aborted, Resource.Abort_Failed);

                    return;
                }

                // PauseSpray normally clears the abort marker. Switching off the reset around the
                // call keeps it, so a later ResumeSpray respects the dialog choice instead of
                // forcing a wait for the next plot.
                _wasLastPauseTriggeredByAbort = true;
                _resetAbortFlagOnPause = false;
                PauseSpray();
                _resetAbortFlagOnPause = true;

                RaiseSprayAborted();
                DisableWaitingForNextPlot("Cycle aborted after Toggle Spray Button was unpaused.");

                // Booms are turned off before CompletePlot, so the recorded spray time and booms
                // end at the abort.
                TurnOffAllBooms();
                CompletePlot();

                LastGpsPlotStarted = null;
                _lastRowChange = null;

                Logger.LogError("Spray cycle aborted");
            } finally {
                _abortLock.Release();
            }

            // The dialog is shown after the lock is released, so the user's choice does not wait
            // on or block other abort-lock users.
            await UserNotification.ShowWarning(Resources.Application_cycle_aborted_Would_you_like_to_re_enable_tripping_or_exit_to_main_menu, Resources.Application_Cycle_Aborted,
                NotificationAction.ForAction(async () => {
                    // Going back one navigator location lets the aborted plot be sprayed again.
                    await _navigator.MoveToPreviousLocation();
                    ResumeFromAbort();
                }, Resources.Resume_at_Current_Plot, true),
                NotificationAction.ForAction(() => {
                    Task.Run(() => {
                        // Waiting for the next plot skips the rest of the plot that was aborted.
                        _waitingForNextPlot = true;
                        ResumeFromAbort();
                    }).SafeFireAndForget();
                }, Resources.Resume_at_Next_Plot, true),
                NotificationAction.ForAction(() => { Task.Run(ExitToMainMenu).SafeFireAndForget(); }, Resources.Exit_To_Main_Menu, true));
        });

        Logger.LogWarning("Abort cycle completed");
    }

    private void AbortCycleFireAndForget()
    {
        AbortCycleAsync().SafeFireAndForget(OnAbortCycleFailed);
    }

    private async Task ExitToMainMenu()
    {
        // Leaving clears every abort state, so a later session starts clean.
        _aborted = false;
        _overlapAborted = false;
        _abortedPlots.Clear();

        Logger.LogWarning("Spraying aborted. Returning to main menu");

        await _navigator.MoveToPreviousLocation();
        await _viewNavigation.NavigateHome();
    }

    private void ResumeFromAbort()
    {
        _aborted = false;
        _abortedPlots.Clear();

        Logger.LogInformation("Resuming collection after abort");
    }

    #endregion

    #region Auto Sprayer Methods

    /// <summary>
    ///   Starts the current treatment and resumes spray if it had been aborted
    /// </summary>
    private async Task StartAutomaticPlot(SpatialPlot nextPlot, IOffsetPositions currentPosition, Point2D currentPlotEntryPoint)
    {
        // A paused or waiting controller never starts a plot, and the sprayer simply drives
        // through it.
        if (_pauseSprayingNewPlots || _waitingForNextPlot) {
            return;
        }

        if (_navigator.CurrentObserverPlot.Range != nextPlot.Range || _navigator.CurrentObserverPlot.Row != nextPlot.Row) {
            Logger.LogWarning("Navigator is at position {NavigatorPosition} but GPS is at position {Range}, {Row}", _navigator.CurrentObserverPlot, nextPlot.Range, nextPlot.Row);
        }

        if (FieldObserver != null) {
            Logger.LogInformation("Starting plot at {Position}", currentPosition);
        }

        // StartPlot records the GPS plot as started and starts the plot timer before any boom
        // decision.
        await StartPlot();

        //Start treatment chosen for plot
        var navPlot = _navigator.CurrentObserverPlot;
        var peekPlot = _navigator.PeekNext();
        PlotPosition treatmentPlot;

        //If we are overlapping a plot's treatment, we need to use the next plot's position as the position to lookup
        //in the map provider
        if (navPlot.Range != nextPlot.Range || navPlot.Row != nextPlot.Row) {
            Logger.LogWarning("Using GPS plot position {Range}, {Row} for treatment lookup instead of navigator position {Current}", nextPlot.Range, nextPlot.Row, navPlot);
            LastNavigatorPlotStarted = treatmentPlot = new PlotPosition(nextPlot.Range, nextPlot.Row);
        } else if (LastNavigatorPlotStarted == null || LastNavigatorPlotStarted != navPlot) {
            LastNavigatorPlotStarted = treatmentPlot = navPlot;
        } else {
            Logger.LogWarning("Using next navigator plot position {Next} instead of the current navigator plot {Current} because the last plot started was the same as the current navigator plot", peekPlot, navPlot);

            LastNavigatorPlotStarted = treatmentPlot = peekPlot;
        }

        _activeTreatmentNames = await GetAndActivateTreatmentsForPlot(treatmentPlot);

        // Runs the boom decisions at once, so booms with no spacing offset can start on the same
        // fix as the entry.
        await InvalidateActiveTreatments(currentPosition, currentPlotEntryPoint);
    }

    /// <summary>
    ///   Will determine if an overlapping plot is entered, if so it will begin the next plot.
    /// </summary>
    private async Task InvalidateOverlapTreatment(IOffsetPositions offsetPositions, GnssPosition currentPosition)
    {
        // Handles the next plot while the current one is still being sprayed. Booms for the next
        // plot's treatments are started from an entry point projected backward into it.
        var potentialOverlapPlot = new PlotPosition(GpsPlot.Range, GpsPlot.Row);

        // A new range means a new overlap. The entry is projected backward, the overlap timer
        // restarted and the next-plot boom list cleared. In the same range, a different row is
        // only warned about.
        if (_overlappedEntryPoint?.Item2.Range != potentialOverlapPlot.Range) {
            //Recalculate overlap projection, particularly this helps during both turns when either this plot or previous overlapped plot
            //are on the right side of the sprayer which takes a while to drive through
            var projectedEntryPoint = FindProjectedEntryPoint(GpsPlot, offsetPositions.ProjectedStartLeadTimePosition, true, _approachDistance, out _);

            if (projectedEntryPoint == null) {
                _overlappedEntryPoint = null;
            } else {
                _overlappedEntryPoint = (projectedEntryPoint, potentialOverlapPlot);
            }

            //We need to reset the timer which tracks how long we are overlapping treatments
            _overlapTimer.Restart();

            _nextTreatments = null;
            _nextPlotTreatmentBooms.Clear();

            Logger.LogWarning($"Sprayer was still spraying plot {LastGpsPlotStarted} when plot {potentialOverlapPlot} was entered at position {currentPosition}");
        } else if (_overlappedEntryPoint.Value.Item2.Row != potentialOverlapPlot.Row) {
            Logger.LogWarning("Sprayer changed from row {Row} to {CurrentRow}. Horizontal row to row navigation is not expected", _overlappedEntryPoint.Value.Item2.Row,
                potentialOverlapPlot.Row);
        }

        if (_overlappedEntryPoint != null) {
            var nextPlot = _navigator.PeekNext();

            if (nextPlot != null) {
                var nextPlotTreatments = await GetTreatmentsForPlot(nextPlot);

                if (nextPlotTreatments?.Count > 0) {
                    _nextTreatments = nextPlotTreatments;

                    Logger.LogDebug("Running 2 plots at once: plot {Current} and plot {Next}", _navigator.CurrentObserverPlot, nextPlot);

                    // Overlap mode starts booms for the next plot but never stops booms or
                    // completes the current plot.
                    await InvalidateActiveTreatments(offsetPositions, _overlappedEntryPoint.Value.Item1, nextPlotTreatments, true);
                }
            }
        }
    }

    /// <summary>
    /// Marks a plot as started: records the plot, restarts the plot timer, notifies the device and
    /// shows the cycle button. The cycle button must already exist, which collection enable
    /// ensures.
    /// </summary>
    private async Task StartPlot()
    {
        _noActiveTreatments = false;

        PlotPosition nextPlot;

        if (GpsPlot == null) {
            if (SprayerDevice.SprayMode == SprayMode.Auto) {
                Logger.LogError("Next plot was null when automatic plot started");
            }

            // In Manual mode, or if no GPS plot has been found, the navigator's plot is recorded
            // instead.
            nextPlot = _navigator.CurrentObserverPlot;
        } else {
            nextPlot = new PlotPosition(GpsPlot.Range, GpsPlot.Row);
        }

        LastGpsPlotStarted = nextPlot;
        _plotTimer.Restart();

        await SprayerDevice.NotifyPlotStarted();

        _cycleButton.IsVisible = true;
    }

    /// <summary>
    /// In Manual mode every treatment for the navigator plot that maps to an existing positive boom
    /// is turned on immediately, with no distance logic. ActiveBooms lists the boom numbers joined
    /// with " + ".
    /// </summary>
    private async Task StartPrescribedTreatmentManually()
    {
        _activeTreatmentNames = await GetAndActivateTreatmentsForPlot(_navigator.CurrentObserverPlot);

        if (_currentTreatmentMap == null) {
            Logger.LogError("Failed to find a current treatment map");

            return;
        }

        if (_activeTreatmentNames == null || _activeTreatmentNames.Count == 0) {
            Logger.LogInformation("No treatments found for plot {Plot}", _navigator.CurrentObserverPlot);
        }

        var activeBoomsString = string.Empty;

        if (_activeTreatmentNames != null) {
            foreach (var treatment in _activeTreatmentNames) {
                if (_currentTreatmentMap.TryGetValue(treatment, out var boomNumber)) {
                    if (boomNumber > 0 && SprayerDevice.HasActiveBoom(boomNumber)) {
                        TurnOnActuatorFireAndForget(SprayerDevice.GetBoom(boomNumber));

                        activeBoomsString += boomNumber + " ";
                        _currentPlotTreatmentBooms.Add(boomNumber);
                    } else {
                        Logger.LogWarning("Treatment '{Treatment}' is not mapped to an active actuator ({Actuator}) and will not be sprayed", treatment, boomNumber);
                    }
                } else {
                    Logger.LogError("Failed to find treatment {Treatment} in map", treatment);
                }
            }
        }

        activeBoomsString = activeBoomsString.Trim().Replace(" ", " + ");
        ActiveBooms = activeBoomsString;
    }

    private void StopPrescribedTreatmentManually()
    {
        TurnOffAllBooms();

        // When the plot had nothing to spray, the timer is reset, so the recorded spray time is
        // zero plus any carried overlap.
        if (string.IsNullOrWhiteSpace(ActiveTreatmentsString) || _currentTreatmentMap == null || _currentTreatmentMap.Count == 0) {
            _plotTimer.Stop();
            _plotTimer.Reset();
        }
    }

    /// <summary>
    ///   Completes the current treatment. Should not be directly called if the ELBELIA is in OK mode
    /// </summary>
    private void CompleteAutomaticPlot(Point2D currentPosition)
    {
        // Completion holds the abort lock, so a confirmation that arrives at the same time sees
        // the plot already done and dismisses nothing twice.
        using var _ = _abortLock.WaitAsDisposable();

        Logger.LogInformation("Plot end: {RowOffsetPosition}, {PlotOffsetPosition}", currentPosition.Y, currentPosition.X);

        if (_aborted) {
            Logger.LogWarning("Plot aborted");
        }

        CompletePlot();

        // A plot that ends before the user answers the abort question makes that question moot, so
        // it is dismissed.
        if (_abortRequestMsg != null) {
            Logger.LogInformation("Cycle completed before abort message was acknowledged");

            _abortRequestMsg.Dismiss();
            _abortRequestMsg = null;
        }
    }

    /// <summary>
    /// Records the plot: SprayTime is the plot timer plus the previous plot's overlap time. The
    /// current overlap time is stored for the next plot, and per-plot actuator state is cleared.
    /// Example: 4200 ms of spraying after a 300 ms overlap gives 4500.
    /// </summary>
    private void CompletePlot()
    {
        _failedActuators.Clear();
        _timedActuator.Clear();
        _overlapTimer.Stop();
        var previousMillis = _previousOverlapTime;
        _previousOverlapTime = _overlapTimer.Elapsed.TotalMilliseconds;

        _plotTimer.Stop();
        TrySetPropertyValueWithCoerce(nameof(SprayTime), Convert.ToInt32(_plotTimer.Elapsed.TotalMilliseconds + previousMillis));

        // ActiveBooms is set to the sprayed booms, e.g. [2, 3] gives "2 + 3", before
        // NotifyPlotCompleted, so the completed plot is recorded with them. It is then cleared.
        var activeBoomsString = _currentPlotTreatmentBooms.Aggregate(string.Empty, (activeBoomsString, boomNumber) => activeBoomsString + boomNumber + " ");

        //This should make it so we only need to trait the plots with booms on them instead of all active booms
        ActiveBooms = activeBoomsString.Trim().Replace(" ", " + ");
        _currentPlotTreatmentBooms.Clear();

        if (SprayerDevice.SprayMode == SprayMode.Auto) {
            _cycleButton.IsVisible = false;
        }

        SprayerDevice.NotifyPlotCompleted();

        ActiveBooms = null;
        _overlapTimer.Reset();
        _boomNotActiveForTreatmentLogged = false;

        // Overlaps of 26 ms or less are not logged.
        if (previousMillis > 26) {
            Logger.LogInformation("Spray overlapped for {Millis:N2} ms", previousMillis);
        }
    }
    #endregion

    #region Material Activation

    public void PauseSpray()
    {
        if (_resetAbortFlagOnPause) {
            _wasLastPauseTriggeredByAbort = false;
        }

        // Only new plots are blocked. A plot in progress still reaches CompletePlot.
        _pauseSprayingNewPlots = true;
    }

    /// <summary>
    /// A normal resume waits for the next plot so spraying does not start partway through one.
    /// After an abort-triggered pause, the waiting state chosen in the abort dialog is kept.
    /// </summary>
    public void ResumeSpray()
    {
        _pauseSprayingNewPlots = false;

        if (!_wasLastPauseTriggeredByAbort) {
            _overlapAborted = false;
            _waitingForNextPlot = true;
        }

        if (_waitingForNextPlot) {
            Logger.LogInformation("Spray resumed. Waiting for next plot before spraying.");
        } else {
            Logger.LogInformation("Spray resumed.");
        }
    }

    [Localizable(false)]
    private void DisableWaitingForNextPlot(string reasonLogMessage)
    {
        // Logs only on a real transition, so repeated field exits do not flood the log.
        if (_waitingForNextPlot) {
            _waitingForNextPlot = false;
            Logger.LogInformation($"No longer waiting for next plot. {{Message}}", reasonLogMessage);
        }
    }

    /// <summary>
    ///   Triggers the manual cycle
    /// </summary>
    public async Task HandleManualCycle()
    {
        // Manual cycling would bypass the distance logic, so it is refused in Auto mode.
        if (SprayerDevice.SprayMode == SprayMode.Auto) {
            Logger.LogWarning("Received cycle request, but Sprayer was in Auto mode.");
            ToastNotificationPost.SendWarning(Resources.Manual_cycling_is_not_allowed_when_in_Auto_mode, Resources.Manual_Application_Cycle_Disabled);

            return;
        }

        // Each manual request toggles: while cycling it stops the booms and records the plot,
        // otherwise it starts a plot and opens the mapped booms.
        if (SprayerDevice.IsCycling) {
            StopPrescribedTreatmentManually();
            CompletePlot();
        } else {
            await StartPlot();
            await StartPrescribedTreatmentManually();
        }
    }

    #endregion

    #region Actuation

    private void TurnOnActuatorFireAndForget(ISprayerActuator actuator)
    {
        // Failures go to OnActuatorOnFailed, which may abort the next plot or the whole cycle.
        TurnOnActuatorAsync(actuator).SafeFireAndForget(e => OnActuatorOnFailed(actuator, e));
    }

    /// <summary>
    /// An actuator that is on or turning on is left alone. An actuator still closing is polled
    /// every 10 ms until it finishes or its close time plus 500 ms passes. Example: with a 200 ms
    /// close time, the wait ends after 700 ms.
    /// </summary>
    private async Task TurnOnActuatorAsync(ISprayerActuator actuator)
    {
        if (actuator.IsOnPending || actuator.IsOn) {
            return;
        }

        if (actuator.IsOffPending) {
            await Task.Run(() => {
                var stopwatch = new Stopwatch();
                stopwatch.Start();

                while (actuator.IsOffPending) {
                    Thread.Sleep(10);

                    if (stopwatch.ElapsedMilliseconds > actuator.CloseTransitionTime + TimeoutMargin) {
                        Logger.LogError("Waited {Millis} ms for actuations to completed on actuator {Actuator} but never occurred", stopwatch.ElapsedMilliseconds, actuator.Name);

                        break;
                    }
                }

                Logger.LogWarning("Waited {Millis:N1} ms for actuator {Actuator} to turn off before turn on was sent", stopwatch.Elapsed.TotalMilliseconds, actuator.Name);
            });
        }

        // An actuator that already failed in this plot is not retried until CompletePlot clears
        // the record, and the warning is logged once.
        if (_failedActuators.ContainsKey(actuator)) {
            if (!_failedActuators[actuator]) {
                _failedActuators[actuator] = true;
                Logger.LogWarning("Actuator {Actuator} failed to start on the plot previously. automatic retry will not be attempted", actuator.Name);
            }

            return;
        }

        // An actuator already stopped by time is not reopened within the plot.
        if (_timedActuator.ContainsKey(actuator) && _timedActuator[actuator]) {
            return;
        }

        if (FieldObserver != null) {
            Logger.LogInformation("Starting {Actuator} at {Position}", actuator.Name, FieldObserver.AdjustedPosition);
        }

        try {
            await actuator.TurnOn();
        } catch (Exception e) {
            // The failure is recorded for this plot and the exception rethrown, so
            // OnActuatorOnFailed can react to it.
            _failedActuators.Add(actuator, false);
            ToastNotificationPost.SendWarning(e.Message, Resources.Actuator_Turn_On_Failed);

            throw;
        } finally {
            // The timed stop is scheduled in finally, so it runs even when the turn-on threw.
            if (SprayerDevice.StopOnTime) {
                TurnOffActuatorAfterTime(actuator).SafeFireAndForget();
            }
        }
    }

    /// <summary>
    /// Turns the actuator off after its open-state time. It waits in steps of 5 ms, then 1 ms, then
    /// short spins, checking each time whether CompletePlot has removed the entry, which cancels
    /// the stop.
    /// </summary>
    private async Task TurnOffActuatorAfterTime(ISprayerActuator actuator)
    {
        if (actuator == null) {
            return;
        }

        var time = Stopwatch.StartNew();

        //This is a rare case most likely
        if (!_timedActuator.ContainsKey(actuator)) {
            // Registering the actuator first blocks any repeat turn-on and any second timer for it
            // in this plot.
            _timedActuator.Add(actuator, true);
        } else {
            Logger.LogWarning("Actuator {Actuator} was already been triggered to stop based off of time in this plot", actuator.Name);
            return;
        }

        Logger.LogDebug("Turning off {Actuator} based on OST of {Expected} ms", actuator.Name, actuator.OpenStateTime);

        // The loop runs until elapsed + 1 reaches the open time. Example: with a 500 ms open time
        // it delays in 5 ms steps until about 100 ms remain, 1 ms steps until 40 ms remain, then
        // spins.
        while (time.ElapsedMilliseconds + 1 < actuator.OpenStateTime) {
            //We are going to do a bunch of sleeps, so we can minimize system calls. By default, a Sleep(1) can take upto 15.6 ms
            //This will drastically cut down on CPU usage.
            var timeRemaining = actuator.OpenStateTime - time.ElapsedMilliseconds;

            if (timeRemaining > 100) {
                await Task.Delay(5);
            } else if (timeRemaining > 40) {
                await Task.Delay(1);
            } else if (timeRemaining > 3) {
                Thread.SpinWait(10);
            }

            if (!_timedActuator.ContainsKey(actuator)) {
                Logger.LogDebug("Actuator {Actuator} completed before timer could tick to turn off", actuator.Name);

                break;
            }
        }

        if (_timedActuator.ContainsKey(actuator)) {
            TurnOffActuatorFireAndForget(actuator);
            Logger.LogInformation("Actuator {Actuator} turned off after {Millis} ms", actuator.Name, time.ElapsedMilliseconds);
        }
    }

    private void TurnOffActuatorFireAndForget(ISprayerActuator actuator)
    {
        TurnOffActuatorAsync(actuator).SafeFireAndForget(e => OnActuatorOffFailed(actuator, e));
    }

    /// <summary>
    /// An actuator that is off or turning off is left alone. If a turn-on is pending on a typed
    /// actuator, the call waits up to the open transition time plus 500 ms so the off command does
    /// not race the on.
    /// </summary>
    private async Task TurnOffActuatorAsync(ISprayerActuator actuator)
    {
        if (actuator.IsOffPending || actuator.IsOff) {
            return;
        }

        if (actuator.IsOnPending) {
            Logger.LogWarning("Turn off was requested on actuator {Actuator}, but turn on was already pending", actuator.Name);

            if (actuator.ActuatorType != ActuatorType.None) {
                await Task.Run(() => {
                    var stopwatch = new Stopwatch();
                    stopwatch.Start();

                    while (actuator.IsOnPending) {
                        Thread.Sleep(10);

                        if (stopwatch.ElapsedMilliseconds > actuator.OpenTransitionTime + TimeoutMargin) {
                            Logger.LogError(
                                "Waited {Millis} ms for actuations to completed on actuator {Actuator} but never occurred",
                                stopwatch.ElapsedMilliseconds, actuator.Name);

                            break;
                        }
                    }

                    Logger.LogWarning("Waited {Millis:N1} ms for actuator {Actuator} to turn on before turn off was sent", stopwatch.Elapsed.TotalMilliseconds, actuator.Name);
                });
            }
        }

        if (FieldObserver != null) {
            Logger.LogInformation("Stopping {Actuator} at {Position}. State: {State}", actuator.Name, FieldObserver.AdjustedPosition, actuator.State);
        }

        // Errors from TurnOff itself are shown as a toast here and do not reach
        // OnActuatorOffFailed.
        try {
            await actuator.TurnOff();
        } catch (Exception e) {
            ToastNotificationPost.SendWarning(e.Message, Resources.Actuator_Turn_Off_Failed);
        }
    }

    private void TurnOffAllBooms()
    {
        // Each boom is turned off independently, so one failure does not keep the others open.
        foreach (var boom in SprayerDevice.Booms) {
            TurnOffActuatorFireAndForget(boom);
        }
    }

    #endregion

    #region Error handling

    private void OnAbortCycleFailed(Exception e)
    {
        Logger.LogError(e);

        UserNotificationPost.SendError(Resource.An_error_occurred_while_aborting_cycle, Resource.Abort_Failed);
    }

    /// <summary>
    /// Reports a failed turn-on. For too many simultaneous actuations it adds a hint about the
    /// target drive speed. If the failed boom was started for an overlapped next plot, only that
    /// plot is aborted, otherwise the whole cycle is. LastGpsPlotStarted must be set for the
    /// message.
    /// </summary>
    private void OnActuatorOnFailed(ISprayerActuator actuator, Exception e)
    {
        Logger.LogError(e);

        var message = string.Format(VcgResources.An_error_occurred_while_turning_on__0_, actuator.DisplayName);

        if (e is TooManySimultaneousActuationsException) {
            message += $"\n\n{e.Message} " +
                       string.Format(Resources.Are_you_driving_faster_than_the_target_drive_speed_of__0_, $"{SprayerDevice.TargetDriveSpeedProperty.DisplayValue} {SprayerDevice.TargetDriveSpeedProperty.DisplayUnits}");

            if (_nextPlotTreatmentBooms.Any(boomNumber => boomNumber == actuator.BoomNumber) && _overlappedEntryPoint.HasValue) {
                message += $"\n\n{string.Format(Resources.Aborting_next_plot__0__1__and_pausing_tripping_Current_plot__2__3__will_still_be_finished, _overlappedEntryPoint.Value.Item2.Range, _overlappedEntryPoint.Value.Item2.Row, LastGpsPlotStarted.Range, LastGpsPlotStarted.Row)}";
                AbortNextPlot();
            } else {
                message += $"\n\n{string.Format(Resources.Aborting_current_plot__0__1__and_pausing_tripping, LastGpsPlotStarted.Range, LastGpsPlotStarted.Row)}";
                AbortCycleFireAndForget();
            }
        }

        UserNotificationPost.SendError(message, VcgResources.Error_Turning_On_Actuator);
    }

    private void OnActuatorOffFailed(ISprayerActuator actuator, Exception e)
    {
        Logger.LogError(e);

        var message = string.Format(VcgResources.An_error_occurred_while_turning_off__0_, actuator.DisplayName);

        UserNotificationPost.SendError(message, VcgResources.Error_Turning_Off_Actuator);
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Registers the diagnostic properties. ActiveTreatmentsString and SprayTime are data sources
    /// and ActiveBooms depends on the treatments property, so all three are renamed per treatment
    /// id by WhenCustomizeTrait.
    /// </summary>
    private void RegisterProperties()
    {
        RegisterProperty<string>(nameof(ActiveSprayTreatmentId), new DevicePropertyMetadata(Resources.Active_Treatment_ID)).AsDiagnostic(DiagnosticsGroup);
        var activeTreatmentsProperty = RegisterProperty<string>(nameof(ActiveTreatmentsString),
                new DevicePropertyMetadata(Resources.Active_Treatment), new DevicePropertyValueMetadata(new TextPropertyValueValidator(0, 100), new TextValueFormatter())).AsDiagnostic(DiagnosticsGroup)
            .AsDataSource();
        RegisterProperty<string>(nameof(ActiveBooms),
                new DevicePropertyMetadata(Resources.Active_Booms), new DevicePropertyValueMetadata(new TextPropertyValueValidator(0, 100), new TextValueFormatter())).AsDiagnostic(DiagnosticsGroup)
            .AsDependency(activeTreatmentsProperty);
        RegisterProperty<int>(nameof(SprayTime), new DevicePropertyMetadata(Resources.Application_Time),
                new DevicePropertyValueMetadata(new NumericPropertyValueValidator(0, int.MaxValue), new NumericValueFormatter(), new DevicePropertyUnits(Unit.Milliseconds))).AsDiagnostic(
                DiagnosticsGroup)
            .AsDataSource();
    }

    #endregion

    #region Events

    public event EventHandler NextPlotAborted;

    public event EventHandler<SpatialPlotChangedEventArgs> NextPlotChanged;

    public event EventHandler SprayAborted;

    /// <summary>
    /// Subscribers include the constructor's handler that ends waiting for the next plot.
    /// </summary>
    protected void RaiseNextPlotChanged(SpatialPlot previous, SpatialPlot nextPlot)
    {
        NextPlotChanged?.Invoke(this, new SpatialPlotChangedEventArgs(previous, nextPlot));
    }

    #endregion
}
