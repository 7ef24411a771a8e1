using AsyncAwaitBestPractices;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Cone.Device.Actuators;
using ELBELIA.Cone.Maps;
using ELBELIA.Cone.Properties;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using ELBELIA.Gnss.Plugin;
using DorneBex.Core;
using DorneBex.Core.Timers;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Cone.Device;

/// <summary>
/// Plants a plot each time the planter reaches one: from the GNSS position over the map's plots it fires the cone and
/// splitter gates the cone start lead time before the plot starts and closes them when it ends, and with the alley
/// marker enabled fires the alley gate the alley marker start lead time before the alley and closes it the stop lead
/// time before the next plot. It also runs the manual cycle, the remote enter from the CAN bus, abort and resume.
/// </summary>
public class ConeController : DeviceModule, IConeController
{
    /// <summary>Below this speed a fix is not projected ahead (the heading is not reliable).</summary>
    private const double MinDriveSpeedMetersPerSecond = 0.1;

    /// <summary>Steps of the search for the distance to the next plot boundary between two fixes.</summary>
    private const int BoundarySearchSteps = 12;

    private readonly IConeDevice _coneDevice;
    private readonly IConeMapProvider _mapProvider;
    private readonly INavigator _navigator;
    private readonly IViewNavigation _viewNavigation;
    private readonly IPreciseTimerProvider _preciseTimerProvider;
    private readonly IViewModelLocator _viewModelLocator;
    /// <summary>
    /// Fixes, timed boundaries, manual cycles and aborts run one at a time under this lock, so
    /// gates and LastGpsPlotStarted change in order.
    /// </summary>
    private readonly SemaphoreSlim _plantLock = new(1, 1);
    /// <summary>
    /// Guards only _abortRequested, which the CAN handler, the UI and planting all read or set.
    /// </summary>
    private readonly object _abortGate = new();

    private DataChannel<GnssPosition>? _positions;
    private IFieldObserver? _fieldObserver;
    private IPreciseOneShotTimer? _coneTimer;
    private IPreciseOneShotTimer? _alleyTimer;
    private GnssPosition? _lastPosition;
    /// <summary>
    /// Local clock time when the fix was processed, not the fix's own time. Timers measure elapsed
    /// time from it.
    /// </summary>
    private DateTime _lastPositionAt;
    private bool _aborted;
    private bool _abortRequested;
    private bool _alleyMarkerOn;
    private PlotPosition? _alleyLeftPlot;
    private ICycleButtonStateMachine? _cycleButton;

    public ConeController(IConeDevice coneDevice, IConeMapProvider mapProvider, INavigator navigator, IViewNavigation viewNavigation,
        IPreciseTimerProvider preciseTimerProvider, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        _coneDevice = coneDevice ?? throw new ArgumentNullException(nameof(coneDevice));
        _mapProvider = mapProvider ?? throw new ArgumentNullException(nameof(mapProvider));
        _navigator = navigator ?? throw new ArgumentNullException(nameof(navigator));
        _viewNavigation = viewNavigation ?? throw new ArgumentNullException(nameof(viewNavigation));
        _preciseTimerProvider = preciseTimerProvider ?? throw new ArgumentNullException(nameof(preciseTimerProvider));
        _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
    }

    #region Properties

    public override string DisplayName => Resources.Plant_Controller;

    public override string ModuleName => "PlantController";

    /// <summary>The plot the cone start projection is over (null in alleys and outside the field).</summary>
    public SpatialPlot? GpsPlot { get; private set; }

    /// <summary>The plot the last planting cycle was started on (the plot the observations of a cycle belong to).</summary>
    public PlotPosition? LastGpsPlotStarted { get; private set; }

    /// <summary>True while planting is stopped by an abort, until the user resumes or leaves.</summary>
    public bool IsAborted => _aborted;

    #endregion

    #region Events

    public event EventHandler<AsyncCancelEventArgs>? Enabling;

    public event EventHandler<AsyncCancelEventArgs>? Disabling;

    public event EventHandler<EnabledEventArgs>? Enabled;

    public event EventHandler<DisabledEventArgs>? Disabled;

    #endregion

    #region IEnableable

    public async Task<bool> Enable()
    {
        var args = new AsyncCancelEventArgs();
        await Enabling.InvokeAsync(this, args);
        if (args.Cancel)
        {
            return false;
        }

        // Subscribed only when Enabling was not cancelled. Disable and Dispose remove the
        // handlers.
        _coneDevice.CollectionEnabledChanged += WhenCollectionEnabledChanges;
        _coneDevice.SetupForCollection += WhenSetupForCollection;
        IsEnabled = true;
        Logger.LogInformation("{Controller} enabled", DisplayName);
        await Enabled.InvokeAsync(this, new EnabledEventArgs(_coneDevice));
        return true;
    }

    public async Task Disable()
    {
        var args = new AsyncCancelEventArgs();
        await Disabling.InvokeAsync(this, args);
        if (args.Cancel)
        {
            return;
        }

        _coneDevice.CollectionEnabledChanged -= WhenCollectionEnabledChanges;
        _coneDevice.SetupForCollection -= WhenSetupForCollection;
        await StopFollowingPositions();
        IsEnabled = false;
        await Disabled.InvokeAsync(this, new DisabledEventArgs(_coneDevice));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _coneDevice.CollectionEnabledChanged -= WhenCollectionEnabledChanges;
            _coneDevice.SetupForCollection -= WhenSetupForCollection;
            StopFollowingPositions().GetAwaiter().GetResult();
        }

        base.Dispose(disposing);
    }

    #endregion

    #region Collection

    private async void WhenCollectionEnabledChanges(object? sender, CollectionEnabledChangedArgs e)
    {
        await e.HandleAsync(() => e.NewValue ? WhenCollectionEnables() : StopFollowingPositions());
    }

    private async Task WhenCollectionEnables()
    {
        // Each collection session starts not aborted, with no abort question open.
        _aborted = false;
        _abortRequested = false;
        // Unsubscribed in StopFollowingPositions.
        _cycleButton = _viewModelLocator.GetViewModel<ICycleButtonStateMachine>(MirusViewContext.Harvest);
        _cycleButton.AbortRequested += WhenAbortCycleRequested;
        CheckPlotsPerPass();

        // Without a GNSS attachment (or an AB line in the map) planting is run by manual cycles only.
        _fieldObserver = _coneDevice.GnssAttachment?.FieldObserver;
        if (_fieldObserver is null)
        {
            Logger.LogWarning("No GNSS attachment: the cone is cycled manually");
            return;
        }

        // Only a warning: positions are still followed, but the log says no plot is found from
        // them.
        if (_mapProvider.MapStorage is { } storage && !await storage.HasABLines())
        {
            Logger.LogWarning("The map has no AB line: plots are not found from the GNSS position");
        }

        // Fixes queue rather than drop and are handled one at a time. Errors are logged.
        _positions = DataChannel.CreateUnbounded<GnssPosition>(ProcessPosition, ex => Logger.LogError(ex));
        // Separate timers, so a cone boundary and an alley boundary in the same interval are each
        // timed.
        _coneTimer = _preciseTimerProvider.CreatePreciseOneShotTimer(_ => FireGatesOnTimer(cone: true));
        _alleyTimer = _preciseTimerProvider.CreatePreciseOneShotTimer(_ => FireGatesOnTimer(cone: false));
        // Subscribed last, so no fix arrives before the channel and timers exist.
        _fieldObserver.PositionReceived += WhenPositionReceived;
        Logger.LogInformation("Planting from the GNSS position");
    }

    private async Task StopFollowingPositions()
    {
        if (_cycleButton is not null)
        {
            _cycleButton.AbortRequested -= WhenAbortCycleRequested;
            _cycleButton = null;
        }

        if (_fieldObserver is not null)
        {
            _fieldObserver.PositionReceived -= WhenPositionReceived;
            _fieldObserver = null;
        }

        // Cleared before the gates are turned off. A later fix is then ignored, and a late timer
        // finds _lastPosition null and returns.
        _positions?.Dispose();
        _positions = null;
        _coneTimer?.Dispose();
        _coneTimer = null;
        _alleyTimer?.Dispose();
        _alleyTimer = null;
        _lastPosition = null;
        await TurnOffAllGates();
    }

    private void WhenSetupForCollection(object? sender, EventArgs e)
    {
        // The handler is synchronous, so the gates close in the background. Clearing the plots
        // lets the first plot reached be planted, even if it was the last one started.
        TurnOffAllGates().SafeFireAndForget(ex => Logger.LogError(ex));
        LastGpsPlotStarted = null;
        GpsPlot = null;
    }

    /// <summary>Asks to take the map's plots per pass when the planter's setting differs from it.</summary>
    private void CheckPlotsPerPass()
    {
        var mapped = _navigator.NumberOfObservers;
        // A count of zero or less means the map gives no plots per pass, so nothing is asked.
        if (mapped <= 0 || mapped == _coneDevice.PlotsPerPass)
        {
            return;
        }

        Logger.LogWarning("Plots per pass {PlotsPerPass} differs from the map's {Mapped}", _coneDevice.PlotsPerPass, mapped);
        UserNotificationPost.SendWarning(Resources.Plot_Per_Pass_Missmatch_Message, Resources.Plot_Per_Pass_Missmatch_Caption,
            NotificationAction.ForAction(async () =>
            {
                _coneDevice.PlotsPerPass = mapped;
                await _coneDevice.SaveSettings();
                Logger.LogInformation("Plots per pass set to {PlotsPerPass} to match the map", mapped);
            }, Resources.Yes),
            NotificationAction.NoOp(Resources.Cancel));
    }

    #endregion

    #region Planting from the GNSS position

    private void WhenPositionReceived(object? sender, GnssPositionReceivedEventArgs e)
    {
        if (e.Position is not null)
        {
            _positions?.TryWrite(e.Position);
        }
    }

    private async Task ProcessPosition(GnssPosition position, CancellationToken token)
    {
        await _plantLock.WaitAsync(token);
        try
        {
            var field = _fieldObserver?.FieldCreator;
            // The fix is recorded even when planting is off, so the next interval is measured from
            // it.
            var previous = _lastPosition;
            var previousAt = _lastPositionAt;
            _lastPosition = position;
            _lastPositionAt = _preciseTimerProvider.UtcNow;
            if (field is null || !IsEnabled || !_coneDevice.CollectionEnabled)
            {
                return;
            }

            // Order is the fix's speed, then the attachment's average, then 0. A speed of 0
            // returns below, which also keeps the later division by speed from seeing zero.
            var speed = position.Speed?.MetersPerSecond ?? _coneDevice.GnssAttachment?.AverageSpeed.MetersPerSecond ?? 0;
            var heading = position.TrueHeading;
            if (heading is null || speed < MinDriveSpeedMetersPerSecond)
            {
                return;
            }

            // Fixes come every interval: a boundary the projection will cross before the next fix is timed precisely.
            var interval = previous is null ? 0 : Math.Clamp((_lastPositionAt - previousAt).TotalSeconds, 0, 1);

            // Example: 2 m/s with a 500 ms lead projects 1 m ahead.
            var coneLead = Lead(speed, _coneDevice.ConeStartLeadTime);
            var conePoint = Project(position, heading.Value, coneLead);
            // Updated even while aborted, so a manual cycle uses the plot now ahead.
            GpsPlot = field[conePoint];

            if (!_aborted)
            {
                await InvalidateConeGates(GpsPlot);
                // Drops a timer set on the previous fix. This fix gates synchronously above, then
                // times the next boundary.
                _coneTimer?.Stop();
                if (FindBoundaryAhead(position, heading.Value, coneLead, speed * interval, p => field[p]) is { } coneDue)
                {
                    // coneDue is meters past the lead point. Example: 0.3 m at 2 m/s fires after
                    // 0.15 s.
                    _coneTimer?.Start(TimeSpan.FromSeconds(coneDue / speed));
                }
            }

            // Out of the field with nothing planting, a pass back in plants the last plot again.
            if (LastGpsPlotStarted is not null && !_coneDevice.IsCycling && !field.FieldBounds.Contains(conePoint) && !field.FieldBounds.Contains(position))
            {
                Logger.LogInformation("Field exited at {Position}", position);
                // Clearing this lets the same plot be planted again on re-entry.
                LastGpsPlotStarted = null;
            }

            if (_coneDevice.EnableAlleyMarker)
            {
                await InvalidateAlleyMarker(field, position, heading.Value, speed);
                _alleyTimer?.Stop();
                // While the marker is on, the stop lead is timed, otherwise the start lead,
                // matching the transition that can happen next.
                var alleyLead = Lead(speed, _alleyMarkerOn ? _coneDevice.AlleyMarkerStopLeadTime : _coneDevice.AlleyMarkerStartLeadTime);
                if (FindBoundaryAhead(position, heading.Value, alleyLead, speed * interval, p => field[p]) is { } alleyDue)
                {
                    _alleyTimer?.Start(TimeSpan.FromSeconds(alleyDue / speed));
                }
            }
        }
        finally
        {
            _plantLock.Release();
        }
    }

    /// <summary>Starts a plot when the cone projection reaches a plot not yet planted, completes it when it leaves.</summary>
    private async Task InvalidateConeGates(SpatialPlot? plot)
    {
        if (_coneDevice.IsCycling)
        {
            // Still over the started plot, the gates stay open. Anywhere else, including an alley
            // or outside the field, the plot is completed.
            if (plot is not null && LastGpsPlotStarted is not null && plot.Range == LastGpsPlotStarted.Range && plot.Row == LastGpsPlotStarted.Row)
            {
                return;
            }

            await CompletePlot();
        }

        if (plot is null)
        {
            return;
        }

        // A plot is planted once per entry, and again only after a field exit or setup clears
        // LastGpsPlotStarted.
        if (LastGpsPlotStarted is not null && plot.Range == LastGpsPlotStarted.Range && plot.Row == LastGpsPlotStarted.Row)
        {
            return;
        }

        // A mismatch is only logged; the GNSS plot is planted.
        if (_navigator.CurrentObserverPlot is { } navigatorPlot && (navigatorPlot.Range != plot.Range || navigatorPlot.Row != plot.Row))
        {
            Logger.LogWarning("Navigator is at {NavigatorPlot} but GNSS is reaching {Range}, {Row}", navigatorPlot, plot.Range, plot.Row);
        }

        await StartPlot(new PlotPosition(plot.Range, plot.Row));
    }

    /// <summary>The alley gate purges on the way into an alley and stops before the next plot.</summary>
    private async Task InvalidateAlleyMarker(FieldCreator field, GnssPosition position, double heading, double speed)
    {
        var alley = _coneDevice.AlleyActuator;
        if (!_alleyMarkerOn)
        {
            var startPoint = Project(position, heading, Lead(speed, _coneDevice.AlleyMarkerStartLeadTime));
            // Starts only after a plot was started, with the antenna still on a plot and the start
            // projection in an alley inside the field bounds.
            if (LastGpsPlotStarted is not null && field[startPoint] is null && field.FieldBounds.Contains(startPoint) &&
                field[position] is { } leaving)
            {
                _alleyMarkerOn = true;
                // Remembered so the stop test doesn't count the plot being left.
                _alleyLeftPlot = leaving;
                Logger.LogInformation("Alley ahead: starting the alley marker at {Position}", position);
                await TurnOnGate(alley);
            }

            return;
        }

        // Off once the stop projection reaches the plot after the alley (or leaves the field).
        var stopPoint = Project(position, heading, Lead(speed, _coneDevice.AlleyMarkerStopLeadTime));
        // && binds tighter than ||. It stops on any plot other than the one left, or when the
        // projection leaves the field bounds.
        if (field[stopPoint] is { } next && !SamePlot(next, _alleyLeftPlot) || !field.FieldBounds.Contains(stopPoint))
        {
            _alleyMarkerOn = false;
            Logger.LogInformation("Plot ahead: stopping the alley marker at {Position}", position);
            await TurnOffGate(alley);
        }
    }

    /// <summary>
    /// The distance past the lead point (within <paramref name="reach" />) at which the plot under the projection
    /// changes, or null when it does not change before the next fix.
    /// </summary>
    private static double? FindBoundaryAhead(GnssPosition position, double heading, double lead, double reach,
        Func<Point2D, PlotPosition?> plotAt)
    {
        // Zero reach (the first fix or no elapsed time) leaves nothing to time.
        if (reach <= 0)
        {
            return null;
        }

        var now = plotAt(Project(position, heading, lead));
        // Only the two ends are compared, so a change that returns to the same plot within the
        // reach is not timed.
        if (SamePlot(now, plotAt(Project(position, heading, lead + reach))))
        {
            return null;
        }

        // Bisection keeps low on the current plot and high past the change. Twelve halvings narrow
        // the reach by 4096, e.g. 0.4 m to about 0.1 mm. Returning high fires just past the
        // boundary.
        double low = 0, high = reach;
        for (var i = 0; i < BoundarySearchSteps; i++)
        {
            var middle = (low + high) / 2;
            if (SamePlot(now, plotAt(Project(position, heading, lead + middle))))
            {
                low = middle;
            }
            else
            {
                high = middle;
            }
        }

        return high;
    }

    /// <summary>A boundary timed between two fixes: the planting state is worked out again from the projection then.</summary>
    private void FireGatesOnTimer(bool cone)
    {
        var position = _lastPosition;
        // Null after StopFollowingPositions, so a late timer does nothing.
        if (position is null)
        {
            return;
        }

        // The fix the timer was set on, moved on by the time since it was taken.
        var elapsed = Math.Max(0, (_preciseTimerProvider.UtcNow - _lastPositionAt).TotalSeconds);
        // Unlike ProcessPosition, there is no average-speed fallback: without a fix speed the
        // timer does nothing.
        var speed = position.Speed?.MetersPerSecond ?? 0;
        if (position.TrueHeading is not { } heading || speed < MinDriveSpeedMetersPerSecond)
        {
            return;
        }

        var moved = Project(position, heading, speed * elapsed);
        // Speed and heading are carried over because ProcessTimedPosition reads them from the
        // moved position.
        moved.Speed = position.Speed;
        moved.TrueHeading = heading;
        Logger.LogDebug("Timed {Gates} boundary after {Elapsed:N3} s", cone ? "cone" : "alley", elapsed);
        // The timer callback is synchronous; the lock is taken inside ProcessTimedPosition.
        ProcessTimedPosition(moved, cone).SafeFireAndForget(ex => Logger.LogError(ex));
    }

    private async Task ProcessTimedPosition(GnssPosition position, bool cone)
    {
        await _plantLock.WaitAsync();
        try
        {
            var field = _fieldObserver?.FieldCreator;
            if (field is null || !_coneDevice.CollectionEnabled || position.TrueHeading is not { } heading)
            {
                return;
            }

            // Not null here: FireGatesOnTimer only gets this far with a fix speed and copies it
            // on.
            var speed = position.Speed!.Value.MetersPerSecond;
            if (cone)
            {
                // A timed update doesn't restart the timers; the next fix does.
                GpsPlot = field[Project(position, heading, Lead(speed, _coneDevice.ConeStartLeadTime))];
                if (!_aborted)
                {
                    await InvalidateConeGates(GpsPlot);
                }
            }
            else if (_coneDevice.EnableAlleyMarker)
            {
                await InvalidateAlleyMarker(field, position, heading, speed);
            }
        }
        finally
        {
            _plantLock.Release();
        }
    }

    /// <summary>
    /// Milliseconds to seconds, times speed, gives meters.
    /// </summary>
    private static double Lead(double metersPerSecond, int leadTimeMilliseconds) => metersPerSecond * leadTimeMilliseconds * 0.001;

    private static GnssPosition Project(GnssPosition position, double heading, double meters) =>
        meters <= 0 ? position : GeoMath.GetDestinationCoordinate(position, heading, meters);

    private static bool SamePlot(PlotPosition? a, PlotPosition? b) =>
        a is null ? b is null : b is not null && a.Range == b.Range && a.Row == b.Row;

    #endregion

    #region Plots

    private async Task StartPlot(PlotPosition? plot)
    {
        // Set before the gates open. TurnOnGate swallows failures, so a plot counts as started
        // even if a gate failed.
        LastGpsPlotStarted = plot;
        Logger.LogInformation("Planting plot {Plot} at {Position}", plot, _lastPosition);
        await Task.WhenAll(TurnOnGate(_coneDevice.ConeActuator), TurnOnGate(_coneDevice.SplitterActuator));
        await _coneDevice.NotifyPlotStarted();
    }

    private async Task CompletePlot()
    {
        Logger.LogInformation("Plot {Plot} planted at {Position}", LastGpsPlotStarted, _lastPosition);
        await Task.WhenAll(TurnOffGate(_coneDevice.ConeActuator), TurnOffGate(_coneDevice.SplitterActuator));
        await _coneDevice.NotifyPlotCompleted();

        // A plot that ends while the abort question is open clears the request, so a later remote
        // enter isn't taken as confirmation.
        lock (_abortGate)
        {
            if (_abortRequested)
            {
                Logger.LogInformation("Cycle completed before the abort request was answered");
                _abortRequested = false;
            }
        }
    }

    /// <summary>Starts a plot on the navigator's plot (or the one ahead), or completes the plot being planted.</summary>
    public void HandleManualCycle()
    {
        HandleManualCycleAsync().SafeFireAndForget(ex =>
        {
            Logger.LogError(ex);
            UserNotificationPost.SendError(ex.Message, Resources.Plant_Controller);
        });
    }

    private async Task HandleManualCycleAsync()
    {
        await _plantLock.WaitAsync();
        try
        {
            if (_coneDevice.IsCycling)
            {
                Logger.LogInformation("Manual cycle: completing the plot");
                await CompletePlot();
                return;
            }

            // The GNSS plot comes first, then the navigator's, which may be null.
            var plot = GpsPlot is { } gpsPlot ? new PlotPosition(gpsPlot.Range, gpsPlot.Row) : _navigator.CurrentObserverPlot;
            Logger.LogInformation("Manual cycle");
            await StartPlot(plot);
        }
        finally
        {
            _plantLock.Release();
        }
    }

    #endregion

    #region Remote enter, abort and resume

    /// <summary>The cab's remote enter: confirms a pending abort, asks to abort a GNSS planting cycle, else cycles.</summary>
    public void WhenRawCanDataReceived(object sender, CanDataReceivedEventArgs args)
    {
        // Only the cab master's remote enter; just the low seven bits of the command id are
        // compared.
        if (!(args.Data.Sender == WellKnownAddress.CabMaster && (args.Data.CommandId & 0x7F) == (int)WellKnownCommand.RemoteEnterButtonPress))
        {
            return;
        }

        if (!_coneDevice.CollectionEnabled)
        {
            Logger.LogWarning("Received remote enter press but collection was not enabled");
            return;
        }

        bool confirm;
        lock (_abortGate)
        {
            // Read once under the lock and acted on outside it.
            confirm = _abortRequested;
        }

        if (confirm)
        {
            Logger.LogInformation("Cycle abort confirmed via remote enter press");
            ToastNotificationPost.SendWarning(Resources.Cone_cycle_aborted_via_remote_enter_, Resources.Cycle_Aborted);
            AbortCycleFireAndForget();
            return;
        }

        // While planting from GNSS, remote enter never starts a plot; it only asks to abort one.
        if (_fieldObserver?.FieldCreator is not null)
        {
            if (_coneDevice.IsCycling)
            {
                Logger.LogInformation("Cycle abort request triggered by remote enter press");
                ShowAbortRequestMessage();
            }
            else
            {
                Logger.LogWarning("Ignoring remote enter press while planting from GNSS, because no plot is being planted.");
            }

            return;
        }

        Logger.LogInformation("Remote enter cycle request");
        _coneDevice.RequestCycle();
    }

    /// <summary>The cycle button's abort: asks to abort the plot being planted, else cycles as a manual cycle.</summary>
    private void WhenAbortCycleRequested(object? sender, EventArgs e)
    {
        if (_coneDevice.IsCycling)
        {
            ShowAbortRequestMessage();
        }
        else
        {
            HandleManualCycle();
        }
    }

    private void ShowAbortRequestMessage()
    {
        lock (_abortGate)
        {
            // Set before the question shows, so a remote enter while it is open confirms the
            // abort.
            _abortRequested = true;
        }

        UserNotificationPost.SendError(Resources.Would_you_like_to_abort_the_current_planting_cycle_, Resources.Abort_Planting_,
            NotificationAction.ForAction(AbortCycleFireAndForget, Resources.Abort),
            NotificationAction.ForAction(CancelAbort, Resources.Cancel));
    }

    private void CancelAbort()
    {
        lock (_abortGate)
        {
            _abortRequested = false;
        }
    }

    private void AbortCycleFireAndForget()
    {
        AbortCycleAsync().SafeFireAndForget(ex =>
        {
            Logger.LogError(ex);
            UserNotificationPost.SendError(ex.Message, Resources.Cycle_Aborted);
        });
    }

    /// <summary>Stops planting the current plot and asks whether to resume planting or leave for the main menu.</summary>
    private async Task AbortCycleAsync()
    {
        // Cleared before waiting on the lock, so another remote enter doesn't start a second
        // abort.
        CancelAbort();
        await _plantLock.WaitAsync();
        try
        {
            // The plot may have been completed while waiting for the lock.
            if (!_coneDevice.IsCycling)
            {
                ToastNotificationPost.SendWarning(Resources.Cycle_already_completed_and_was_not_aborted, Resources.Cycle_Aborted);
                return;
            }

            Logger.LogWarning("Aborting planting of {Plot}", LastGpsPlotStarted);
            // Set first so fixes stop starting plots; GpsPlot is still updated.
            _aborted = true;
            // Also closes the alley gate. CompletePlot then skips the gates already off and
            // notifies completion.
            await TurnOffAllGates();
            await CompletePlot();
        }
        finally
        {
            _plantLock.Release();
        }

        // Asked after the lock is released.
        UserNotificationPost.SendWarning(Resources.Cone_cycle_aborted___Would_you_like_to_re_enable_cone_planting_or_exit_to_main_menu_,
            Resources.Aborted_Planting_Cycle,
            NotificationAction.ForAction(ResumeFromAbort, Resources.Resume_Planting),
            NotificationAction.ForAction(ExitToMainMenu, Resources.Exit_To_Main_Menu));
    }

    /// <summary>Planting goes on from the next plot reached (the aborted plot is not planted again).</summary>
    private void ResumeFromAbort()
    {
        // LastGpsPlotStarted is kept, so the aborted plot isn't started again.
        _aborted = false;
        Logger.LogInformation("Resuming planting after abort");
    }

    private async Task ExitToMainMenu()
    {
        _aborted = false;
        Logger.LogWarning("Planting aborted. Returning to main menu");
        await _viewNavigation.NavigateHome();
    }

    #endregion

    #region Gates

    private async Task TurnOnGate(IPlanterActuator? gate)
    {
        // Already on or turning on: the command is not sent again for each fix over the same plot.
        if (gate is null || gate.IsOn || gate.IsOnPending)
        {
            return;
        }

        try
        {
            Logger.LogInformation("Turning on {Gate}", gate.DisplayName);
            await gate.TurnOn();
        }
        catch (Exception e)
        {
            // Logged and shown, not thrown, so the other gate and the plot notification still go
            // ahead.
            Logger.LogError(e);
            ToastNotificationPost.SendWarning(e.Message, Resources.Actuator_Turn_On_Failed);
        }
    }

    private async Task TurnOffGate(IPlanterActuator? gate)
    {
        if (gate is null || gate.IsOff || gate.IsOffPending)
        {
            return;
        }

        try
        {
            Logger.LogInformation("Turning off {Gate}", gate.DisplayName);
            await gate.TurnOff();
        }
        catch (Exception e)
        {
            Logger.LogError(e);
            ToastNotificationPost.SendWarning(e.Message, Resources.Actuator_Turn_Off_Failed);
        }
    }

    private Task TurnOffAllGates()
    {
        // The alley marker state is reset even when no gate command is sent.
        _alleyMarkerOn = false;
        return IsEnabled || _coneDevice.IsEnabled
            ? Task.WhenAll(TurnOffGate(_coneDevice.ConeActuator), TurnOffGate(_coneDevice.SplitterActuator), TurnOffGate(_coneDevice.AlleyActuator))
            : Task.CompletedTask;
    }

    #endregion
}
