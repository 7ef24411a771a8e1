/*
 * Watches field observer events during collection and acts on the attachment's
 * AdditionalTripAction. RemoteEnter starts a collection cycle automatically on a trip, and Warning
 * alerts the user when a trip happens inside the field while no cycle has been started.
 * SetupForCollect must run first, because it subscribes the handlers and resolves the cycle
 * button. Disable removes the subscriptions. Trip and plot-exit events start the evaluation
 * without awaiting it, and cycle and field events update the shared flags that the evaluation
 * reads.
 */
using System;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using ELBELIA.Alta;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using ELBELIA.Gnss.Plugin.Properties;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin;

public class AdditionalTripActionObserver
{
    #region Fields

    private readonly IServiceProvider  _serviceProvider;
    /// <summary>
    /// Null until SetupForCollect has subscribed; while it is null, the button-based checks in the
    /// evaluation are skipped.
    /// </summary>
    private          ICycleButtonStateMachine? _cycleButton;
    /// <summary>
    /// Set only by OnCycleStarted. It is cleared when the last observer completes a cycle, and also
    /// by the Warning evaluation and by the "already started" branches of RemoteEnter.
    /// </summary>
    private          bool              _cycleStarted;
    private          bool              _inField;
    /// <summary>
    /// Set when a warning is shown. The next qualifying cycle start then clears this flag instead
    /// of marking the cycle as started.
    /// </summary>
    private          bool              _userWarned;

    #endregion Fields

    #region Constructors

    public AdditionalTripActionObserver(IGnssAttachment               gnssAttachment
                                      , IServiceProvider              serviceProvider
                                      , ILogger<AdditionalTripActionObserver> logger)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        GnssAttachment   = gnssAttachment ?? throw new ArgumentNullException(nameof(gnssAttachment));

        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    #endregion Constructors

    #region Properties

    public IPlotCollector? AttachedParent    => GnssAttachment.AttachedParent;
    /// <summary>
    /// A plain cast, so an attachment that does not implement IGnssPlugin throws
    /// InvalidCastException here.
    /// </summary>
    public IFieldObserver? FieldObserver     => ((IGnssPlugin)GnssAttachment).FieldObserver;
    public IGnssAttachment GnssAttachment    { get; }
    public ILogger         Logger            { get; }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Returns quietly when there is no field observer. _cycleButton is not cleared, so a later
    /// SetupForCollect still unsubscribes first.
    /// </summary>
    public void Disable()
    {
        if (FieldObserver == null)
        {
            return;
        }

        Logger.LogInformation("Disabling additional trip action subscriptions");
        FieldObserver.Trip            -= OnTrip;
        FieldObserver.PlotExited      -= OnPlotExit;
        FieldObserver.FieldEntered    -= OnFieldEntered;
        FieldObserver.FieldExited     -= OnFieldExited;
    }

    public void SetupForCollect()
    {
        // A resolved button means an earlier setup has already subscribed; removing those handlers
        // first stops each event from being evaluated twice.
        if (_cycleButton != null)
        {
            FieldObserver!.Trip            -= OnTrip;
            FieldObserver!.PlotExited      -= OnPlotExit;
            FieldObserver!.FieldEntered    -= OnFieldEntered;
            FieldObserver!.FieldExited     -= OnFieldExited;
            Logger.LogDebug("Re-entering setup for collect");
        }

        // With no action configured, setup ends after the unsubscribe above, so switching to None
        // stops the monitoring.
        if (GnssAttachment.AdditionalTripAction == AdditionalTripAction.None)
        {
            return;
        }

        // Warning and field state start fresh on each setup, but _cycleStarted keeps its value.
        _userWarned = false;
        _inField    = false;
        Logger.LogInformation("Monitoring events because additional trip action {0} is configured", GnssAttachment.AdditionalTripAction);
        FieldObserver!.Trip            += OnTrip;
        FieldObserver!.PlotExited      += OnPlotExit;
        FieldObserver!.FieldEntered    += OnFieldEntered;
        FieldObserver!.FieldExited     += OnFieldExited;
        _cycleButton                   =  _serviceProvider.GetRequiredService<ICycleButtonStateMachine>();
    }

    /// <summary>
    /// isCenterOfAlley is true only for trips. Plot exits pass false, so both actions return early
    /// for them, and only trips can trigger an action.
    /// </summary>
    private async Task InvalidateAdditionalTripAction(bool isBoundary, bool isCenterOfAlley)
    {
        // Skips evaluation while the start button is showing and the parent device is not yet
        // collecting.
        if (_cycleButton?.IsStartVisible == true &&
            !AttachedParent!.CollectionEnabled)
        {
            Logger.LogInformation("Start button has not been clicked, additional trip action will not be evaluated");
            return;
        }

        // Compares with false so that a missing field observer does not block evaluation.
        if (FieldObserver?.TripTrackingEnabled == false)
        {
            Logger.LogDebug("Trip tracking is disabled. Additional trip actions will not be evaluated");
            return;
        }

        switch (GnssAttachment.AdditionalTripAction)
        {
            case AdditionalTripAction.RemoteEnter:
                if (!isCenterOfAlley)
                {
                    return;
                }

                Logger.LogInformation("Additional trip action of remote enter is being performed");

                if (_cycleButton?.IsStartVisible == true)
                {
                    ToastNotificationPost.SendWarning(Resources.RemoteEnterWhileStartButtonVisibleError, Resources.TripWarning);
                    Logger.LogWarning("Remote enter from trip will not be performed because start button is visible");
                    return;
                }

                // For a GrainGage, the boundary trip into the field only arms OnCycleStarted
                // (removed first so it is added once) and clears the flag. Later trips simulate a
                // remote enter unless a cycle is already recorded; in that case the user is warned
                // and the flag is cleared, so the following trip triggers again.
                if (AttachedParent is IHMGrainGage grainGage)
                {
                    if (isBoundary)
                    {
                        Logger.LogInformation("Ignoring the 1st trip into the field because the attached device is a GrainGage");
                        AttachedParent.CycleStarted -= OnCycleStarted;
                        AttachedParent.CycleStarted += OnCycleStarted;
                        _cycleStarted               =  false;
                    }
                    else if (!_cycleStarted)
                    {
                        // OnCycleCompleted removes this handler again once the last observer has
                        // finished.
                        AttachedParent.CycleCompleted += OnCycleCompleted;
                        await grainGage.SimulateRemoteEnter();
                    }
                    else
                    {
                        ToastNotificationPost.SendWarning(Resources.CycleAlreadyStarted, Resources.TripWarning);
                        _cycleStarted = false;
                    }
                }
                else if (_cycleButton != null)
                {
                    // This is a warning only: execution continues and the button is still clicked
                    // below.
                    if (_cycleButton.ButtonState == CycleButtonState.Waiting ||
                        _cycleButton.ButtonState == CycleButtonState.FirstTimeWaiting ||
                        !_cycleButton.IsVisible)
                    {
                        ToastNotificationPost.SendWarning(Resources.CycleButtonNotReady, Resources.TripWarning);
                    }

                    if (!_cycleStarted)
                    {
                        AttachedParent!.CycleCompleted += OnCycleCompleted;
                        await _cycleButton.ClickButtonCommand.ExecuteAsync(null);
                    }
                    else
                    {
                        ToastNotificationPost.SendWarning(Resources.CycleAlreadyStarted, Resources.TripWarning);
                        _cycleStarted = false;
                    }
                }

                break;

            case AdditionalTripAction.Warning:
                if (!isCenterOfAlley)
                {
                    return;
                }

                if (_cycleButton?.IsStartVisible == true)
                {
                    Logger.LogInformation("Start button is visible so trip warning will not be shown");
                    return;
                }

                // A boundary trip makes sure OnCycleStarted is subscribed exactly once before the
                // check that follows.
                if (isBoundary)
                {
                    AttachedParent!.CycleStarted -= OnCycleStarted;
                    AttachedParent!.CycleStarted += OnCycleStarted;
                    Logger.LogDebug("IsBoundary is true, _cycleStarted is {0}", _cycleStarted);
                }

                // Example: the user enters the field, a trip fires at the alley center, and no
                // cycle start has been recorded, so the user is warned. The next cycle start by
                // observer 1 is then used up clearing _userWarned.
                if (!_cycleStarted && _inField)
                {
                    Logger.LogWarning("Cycle has not been started when trip occurred");
                    UserNotificationPost.SendWarning(Resources.CycleNotStartedWarning, Resources.TripWarning);
                    _userWarned = true;
                }
                else
                {
                    Logger.LogDebug("_cycleStarted: {0}, _inField: {1}, so we won't send the warning message", _cycleStarted, _inField);
                }

                // Every trip clears the flag, so each alley needs its own cycle start before the
                // next trip.
                _cycleStarted = false;

                break;

            case AdditionalTripAction.None:
                return;

            default:
                // Unknown enum values throw inside the task passed to SafeFireAndForget, not
                // inside the event raiser.
                throw new ArgumentOutOfRangeException();
        }

        return;
    }

    /// <summary>
    /// Only a completion from the last observer (e.Observer equal to TotalObservers) ends the
    /// cycle. With three observers, completions from 1 and 2 are ignored.
    /// </summary>
    private void OnCycleCompleted(object? sender, CollectionEventArgs e)
    {
        if (AttachedParent!.TotalObservers == e.Observer)
        {
            _cycleStarted                 =  false;
            AttachedParent.CycleCompleted -= OnCycleCompleted;
        }
    }

    /// <summary>
    /// Only observer 1 counts, and only when the cycle flushes or the parent collects cumulatively.
    /// </summary>
    private void OnCycleStarted(object? sender, CollectionEventArgs e)
    {
        if (e.Observer == 1)
        {
            if (e.FlushCycle || AttachedParent!.CollectionMode == CollectionMode.Cumulative)
            {
                if (_userWarned)
                {
                    _userWarned = false;
                    return;
                }

                _cycleStarted = true;
            }
        }
    }

    private void OnFieldEntered(object? sender, FieldLocationEventArgs e)
    {
        _inField = true;
    }

    private void OnFieldExited(object? sender, FieldLocationEventArgs e)
    {
        _inField = false;
    }

    private void OnPlotExit(object? sender, PlotEventArgs e)
    {
        // isBoundary is true when the exit leaves the field.
        InvalidateAdditionalTripAction(!e.IsInsideField, false).SafeFireAndForget();
    }

    private void OnTrip(object? sender, TripEventArgs e)
    {
        // The evaluation is not awaited, so the trip event raiser is never blocked by the toasts
        // or the cycle commands.
        InvalidateAdditionalTripAction(e.IsBoundary, true).SafeFireAndForget();
    }

    #endregion Methods
}
