using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using ELBELIA.Alta;
using ELBELIA.Alta.Properties;
using ELBELIA.Cone.Device.Actuators;
using ELBELIA.Devices;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using IActuator = ELBELIA.Devices.Actuators.IGateActuator;

namespace ELBELIA.Cone.ViewModels;

/// <summary>View model for on/off actuators.</summary>
public partial class ActuatorControlsViewModel : ViewModelBase
{
    private readonly ReadOnlyObservableCollection<ActuatorViewModel> _actuators;
    private readonly SourceList<ActuatorViewModel> _actuatorsSource;
    private readonly ELBELIA.Alta.Navigation.INavigatorManager _navigatorManager;
    private readonly IPlotCollector _plotCollector;

    /// <summary>Initializes a new instance of the <see cref="ActuatorControlsViewModel"/> class.</summary>
    /// <param name="plotCollector">The plot collector.</param>
    /// <param name="actuators">The collection of actuators to which the new instance should be bound.</param>
    /// <param name="dispatcher">The dispatcher used to marshal collection changes onto UI thread.</param>
    /// <param name="navigatorManager">The navigator manager to use for detecting when actuation is valid.</param>
    /// <param name="logger">The log for this instance.</param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="actuators"/> or <paramref name="dispatcher"/> or <paramref name="plotCollector"/> or <paramref name="navigatorManager"/> is <see langword="null" />.
    /// </exception>
    public ActuatorControlsViewModel(IPlotCollector plotCollector, IEnumerable<IPlanterActuator> actuators, IAsyncDispatcher dispatcher, Alta.Navigation.INavigatorManager navigatorManager, ILogger<ActuatorControlsViewModel> logger)
        : base(logger)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        _navigatorManager = navigatorManager ?? throw new ArgumentNullException(nameof(navigatorManager));
        _plotCollector = plotCollector ?? throw new ArgumentNullException(nameof(plotCollector));

        // The pipeline is built before AddRange so the initial actuators pass through it and get
        // their StateChanged handlers attached.
        _actuatorsSource = new SourceList<ActuatorViewModel>();
        // Items are sorted by AbsoluteActuatorNumber and bound on the UI thread in batches of up
        // to 25 changes; subscribe and unsubscribe keep handler count equal to list membership.
        _actuatorsSource
            .Connect()
            .OnItemAdded(a => a.Actuator.StateChanged += OnStateChanged)
            .OnItemRemoved(a => a.Actuator.StateChanged -= OnStateChanged, true)
            .Sort(CustomSortExpressionComparer<ActuatorViewModel>.Ascending(v => v.Actuator.AbsoluteActuatorNumber))
            .ObserveOnUI(dispatcher)
            .Bind(out _actuators, 25)
            .Subscribe();

        // Vents are excluded from the list; CanTurnOn and CanTurnOff also refuse them in case one
        // is passed in directly.
        _actuatorsSource.AddRange(actuators.Where(a => a.ActuatorType != ActuatorType.Vent).Select(a => new ActuatorViewModel(a)));
        _plotCollector.DiagnosticsEnabled += OnDiagnosticsEnabledOrDisabled;
        _plotCollector.DiagnosticsDisabled += OnDiagnosticsEnabledOrDisabled;
        _navigatorManager.NavigatorChanged += OnNavigatorChanged;
    }

    /// <summary>Gets the collection of actuators.</summary>
    public ReadOnlyObservableCollection<ActuatorViewModel> Actuators => _actuators;

    /// <summary>Invalidate the actuation command state.</summary>
    public void Invalidate()
    {
        // Re-evaluates CanExecute for both commands; called whenever navigation, diagnostics or
        // any actuator's state changes.
        TurnOffCommand.InvalidateCanExecute();
        TurnOnCommand.InvalidateCanExecute();
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // Handlers are removed explicitly before Clear so no actuator event can reach this
        // instance while the list is being torn down.
        base.Dispose(disposing);

        foreach (var actuator in _actuatorsSource.Items)
        {
            actuator.Actuator.StateChanged -= OnStateChanged;
            actuator.Dispose();
        }

        _actuatorsSource.Clear();
        _actuatorsSource.Dispose();

        _plotCollector.DiagnosticsEnabled -= OnDiagnosticsEnabledOrDisabled;
        _plotCollector.DiagnosticsDisabled -= OnDiagnosticsEnabledOrDisabled;
        _navigatorManager.NavigatorChanged -= OnNavigatorChanged;
    }

    /// <summary>
    /// Manual actuation is blocked while a navigator is active unless diagnostics are enabled, and
    /// while an open or close is still pending on the actuator.
    /// </summary>
    private bool CanTurnOff(IPlanterActuator? actuator)
    {
        if (actuator is null) { return false; }

        if (_navigatorManager.IsNavigatorActive && !_plotCollector.IsDiagnosticsEnabled) { return false; }

        // actuator specific checks
        if (actuator.ActuatorType == ActuatorType.Vent) { return false; }
        return actuator is { OpenPending: false, ClosePending: false };
    }

    /// <summary>
    /// Same rules as CanTurnOff, so both buttons for an actuator enable and disable together.
    /// </summary>
    private bool CanTurnOn(IPlanterActuator? actuator)
    {
        if (actuator is null) { return false; }

        if (_navigatorManager.IsNavigatorActive && !_plotCollector.IsDiagnosticsEnabled) { return false; }

        // actuator specific checks
        if (actuator.ActuatorType == ActuatorType.Vent) { return false; }
        return actuator is { OpenPending: false, ClosePending: false };
    }

    private void OnDiagnosticsEnabledOrDisabled(object? sender, EventArgs e)
    {
        Invalidate();
    }

    private void OnNavigatorChanged(object? sender, EventArgs e)
    {
        Invalidate();
    }

    private void OnStateChanged(object? sender, ActuatorStateChangedEventArgs e)
    {
        Invalidate();
    }

    /// <summary>The watchdog command task.  Complete when the command task is complete.</summary>
    /// <remarks>
    /// Clear the pending status if the actuator is still pending when the command task has completed.
    /// </remarks>
    /// <param name="actuator">The actuator to actuate.</param>
    /// <param name="result">An actuation task to wait for.</param>
    /// <returns>
    /// A task that will complete when the watchdog has finished waiting for <paramref name="actuator"/>.
    /// </returns>
    private async Task StartCommandWatchdog(IActuator actuator, Task result)
    {
        try
        {
            // ConfigureAwait(false) means the rest of this method may run off the UI thread;
            // ToastNotificationPost and Invalidate are then called from that thread.
            await result.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Logger.LogWarning(exception, "Actuation failed");
            // The awaited exception is the first inner one; the task's aggregate message is the
            // one shown to the operator.
            var why = result.Exception?.Message;
            ToastNotificationPost.SendError(string.Format($"{Resource.ActuatorControlsViewModel_StartCommandWatchdog_Failed_to_actuate__0__}\n\n{{1}}", actuator.Name, why), Resource.ActuatorControlsViewModel_StartCommandWatchdog_Actuator_Command_Failed);
            // Pending flags are cleared on failure so the actuator's commands become available
            // again instead of staying disabled.
            actuator.ResetPending();
            return;
        }
        finally
        {
            // Runs on both failure and success paths so the buttons reflect the actuator's current
            // state straight away.
            Invalidate();
        }

        // The command task finished but the actuator still reports a pending transition, meaning
        // the device never confirmed the change.
        if (actuator is { ClosePending: true } or { OpenPending: true })
        {
            // OpenPending is checked first, so if both flags are set the open verb is reported.
            var verb = actuator switch
            {
                { OpenPending: true } => actuator.OpenVerb,
                { ClosePending: true } => actuator.CloseVerb,
                _ => "unknown",
            };

            actuator.ResetPending();
            ToastNotificationPost.SendError(string.Format(Resource.ActuatorControlsViewModel_StartCommandWatchdog_Pending_actuation___0___never_completed_on___1__,
                verb, actuator.Name), Resource.ActuatorControlsViewModel_StartCommandWatchdog_Actuator_Command_Failed);
        }

        // A second refresh after ResetPending above, which changed pending state after the finally
        // block already ran.
        Invalidate();
    }

    [RelayCommand(CanExecute = nameof(CanTurnOff))]
    private async Task TurnOff(IPlanterActuator actuator)
    {
        // Sends the command only when the actuator reports not open, so an open actuator is left
        // untouched; a null argument does nothing.
        if (actuator?.IsOpen is false)
        {
            Logger.LogInformation("Manual Open {Actuator}", actuator.DisplayName);
            await StartCommandWatchdog(actuator, actuator.TurnOff()).ConfigureAwait(false);
        }
    }

    [RelayCommand(CanExecute = nameof(CanTurnOn))]
    private async Task TurnOn(IPlanterActuator actuator)
    {
        // Sends the command only when the actuator reports not closed; a null argument does
        // nothing.
        if (actuator?.IsClosed is false)
        {
            Logger.LogInformation("Manual Close {Actuator}", actuator.DisplayName);
            await StartCommandWatchdog(actuator, actuator.TurnOn()).ConfigureAwait(false);
        }
    }
}
