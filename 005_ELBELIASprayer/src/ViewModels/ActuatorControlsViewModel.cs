/*
 * Presents the sprayer's actuators as a sorted list the UI can bind to, and offers manual turn-on
 * and turn-off commands for them. The constructor loads the actuators into a DynamicData source
 * list. That list's pipeline hooks each item's StateChanged, sorts the items and binds them
 * through the dispatcher. Each command runs the actuator's own operation through
 * StartCommandWatchdog, which reports failed or unconfirmed actuations and clears their pending
 * flags. Actuator state changes, diagnostics toggling and navigator changes all lead to
 * Invalidate, which re-evaluates whether both commands are enabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Kernel;
using ELBELIA.Alta;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Sprayer.Device.Actuators;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
// The watchdog uses the gate members every sprayer actuator has (the cone's actuators are named the same way).
using IActuator = ELBELIA.Devices.Actuators.IGateActuator;

namespace ELBELIA.Sprayer.ViewModels;

public partial class ActuatorControlsViewModel : ViewModelBase
{
    /// <summary>
    /// Sorted read-only view filled by the constructor's pipeline; changes reach it only after
    /// ObserveOnUI has passed them to the dispatcher.
    /// </summary>
    private readonly ReadOnlyObservableCollection<ActuatorViewModel> _actuators;
    private readonly IAsyncDispatcher _dispatcher;
    /// <summary>
    /// Owns the ActuatorViewModel items; adding or removing items here drives both the event hookup
    /// and the sorted view.
    /// </summary>
    private readonly SourceList<ActuatorViewModel> _actuatorsSource;
    private readonly IPlotCollector _plotCollector;
    private readonly INavigatorManager _navigatorManager;

    public ActuatorControlsViewModel(IPlotCollector plotCollector,
                                     IEnumerable<ISprayerActuator> actuators,
                                     IAsyncDispatcher dispatcher,
                                     INavigatorManager navigatorManager,
                                     ILogger<ActuatorControlsViewModel> logger)
        : base(logger)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _navigatorManager = navigatorManager ?? throw new ArgumentNullException(nameof(navigatorManager));
        _plotCollector = plotCollector ?? throw new ArgumentNullException(nameof(plotCollector));
        _actuatorsSource = new SourceList<ActuatorViewModel>();

        // With invokeOnUnsubscribe, the removal handler also runs for every remaining item when
        // the subscription is disposed. The sort keys apply in order: function group first, then
        // boom number, then natural name order, so "Section 2" comes before "Section 10".
        _actuatorsSource.Connect()
                        .OnItemAdded(a =>
                        { a.Actuator.StateChanged += OnStateChanged; })
                        .OnItemRemoved(a =>
                        { a.Actuator.StateChanged -= OnStateChanged; }, invokeOnUnsubscribe: true)
                        .Sort(CustomSortExpressionComparer<ActuatorViewModel>.Ascending(v => v.Actuator.ActuatorFunction,
                                                                                        new ActuatorFunctionSortComparer())
                                                                             .ThenByAscending(v => v.Actuator, new ActuatorBoomSortComparer())
                                                                             .ThenByAscending(v => v.Actuator.DisplayName, new NaturalSortExpressionComparer<string>()))
                        .ObserveOnUI(_dispatcher)
                        .Bind(out _actuators)
                        .Subscribe()
                        .DisposeWith(this);

        // Actuators whose function is None are filtered out, so they never appear in the list and
        // the pipeline never hooks their StateChanged.
        _actuatorsSource.AddRange(actuators.Where(a => a.ActuatorFunction != SprayerActuatorFunction.None)
                                            .Select(a => new ActuatorViewModel(a)));

        // Both enabling rules depend on diagnostics and navigator state, so any change there must
        // make both commands re-query.
        _plotCollector.DiagnosticsEnabled += OnDiagnosticsEnabledOrDisabled;
        _plotCollector.DiagnosticsDisabled += OnDiagnosticsEnabledOrDisabled;
        _navigatorManager.NavigatorChanged += OnNavigatorChanged;
    }

    public ReadOnlyObservableCollection<ActuatorViewModel> Actuators => _actuators;

    /// <summary>
    /// Ignores a null actuator or one that is not closed; otherwise the watchdog awaits the device
    /// call and handles its outcome.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTurnOff))]
    private async Task TurnOff(ISprayerActuator actuator)
    {
        // A sprayer actuator is on while its valve is closed, so only a closed one is turned off.
        if (actuator?.IsClosed ?? false)
        {
            Logger.LogInformation("Manual Open {Actuator}", actuator.DisplayName);
            await StartCommandWatchdog(actuator, actuator.TurnOff()).ConfigureAwait(false);
        }
    }

    [RelayCommand(CanExecute = nameof(CanTurnOn))]
    private async Task TurnOn(ISprayerActuator actuator)
    {
        // Only an open actuator gets the TurnOn call; any other state falls through without
        // sending a command.
        if (actuator?.IsOpen ?? false)
        {
            Logger.LogInformation("Manual Close {Actuator}", actuator.DisplayName);
            await StartCommandWatchdog(actuator, actuator.TurnOn()).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Disabled for null, while a navigator is active outside diagnostics, for actuators of type
    /// Off, and while an open or close is already pending, so a second actuation cannot be stacked
    /// on an unconfirmed one.
    /// </summary>
    private bool CanTurnOff(ISprayerActuator? actuator)
    {
        if (actuator is null)
        {
            return false;
        }

        //If in the app, but not in diagnostics
        if ((_navigatorManager.IsNavigatorActive) && (!_plotCollector.IsDiagnosticsEnabled))
        {
            return false;
        }

        if (actuator.ActuatorType == ActuatorType.Off)
        {
            return false;
        }

        return (!actuator.OpenPending) && (!actuator.ClosePending);
    }

    private bool CanTurnOn(ISprayerActuator? actuator)
    {
        if (actuator is null)
        {
            return false;
        }

        //If in the app, but not in diagnostics
        if ((_navigatorManager.IsNavigatorActive) && (!_plotCollector.IsDiagnosticsEnabled))
        {
            return false;
        }

        if (actuator.ActuatorType == ActuatorType.Off)
        {
            return false;
        }

        if (actuator.OpenPending || actuator.ClosePending)
        {
            return false;
        }

        // With nothing pending, the command is enabled when the actuator is closed or when the
        // actuator itself reports that it can turn on.
        return (actuator.IsClosed) || actuator.CanTurnOn();
    }

    /// <summary>
    /// Unhooks and disposes every item before clearing the source, then removes the three service
    /// subscriptions so those services stop calling into this view model.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        foreach (ActuatorViewModel actuator in _actuatorsSource.Items)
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
    /// Posts to the dispatcher because callers include device state events and the watchdog, whose
    /// code after ConfigureAwait(false) can run off the UI thread.
    /// </summary>
    public void Invalidate() =>
        _dispatcher.BeginInvoke(() =>
                                {
                                    TurnOffCommand?.NotifyCanExecuteChanged();
                                    TurnOnCommand?.NotifyCanExecuteChanged();
                                });

    private void OnDiagnosticsEnabledOrDisabled(object? sender, EventArgs e)
        => Invalidate();

    private void OnNavigatorChanged(object? sender, EventArgs e)
        => Invalidate();

    private void OnStateChanged(object? sender, ActuatorStateChangedEventArgs e)
        => Invalidate();

    /// <summary>
    /// Awaits the task the actuator returned. If it throws, the failure is logged and shown, the
    /// pending flags are cleared, and the method returns once the finally block has invalidated. If
    /// it completes but a pending flag is still set, the change was never confirmed. Open wins if
    /// both flags are set: its verb is chosen, the flags are reset and an error toast names the
    /// verb.
    /// </summary>
    private async Task StartCommandWatchdog(IActuator actuator, Task result)
    {
        try
        {
            await result.ConfigureAwait(false);
        }
        catch (Exception exc)
        {
            Logger.LogWarning(exc, "Actuation failed");
            // The toast shows the localized text followed by a blank line and the task's exception
            // message.
            ToastNotificationPost.SendError(string.Format(Resource.ActuatorControlsViewModel_StartCommandWatchdog_Failed_to_actuate__0__ + "\n\n{1}", actuator.Name, result.Exception?.Message),
                                            Resource.ActuatorControlsViewModel_StartCommandWatchdog_Actuator_Command_Failed);
            // An error should only occur if the command is never reported back, so in
            // that case we can clear the pending state.
            actuator.ResetPending();
            return;
        }
        finally
        {
            Invalidate();
        }

        if (actuator.ClosePending || actuator.OpenPending)
        {
            string verb = actuator.OpenPending ? actuator.OpenVerb : actuator.ClosePending ? actuator.CloseVerb : "unknown";
            actuator.ResetPending();
            ToastNotificationPost.SendError(string.Format(Resource.ActuatorControlsViewModel_StartCommandWatchdog_Pending_actuation___0___never_completed_on___1__,
                                                          verb, actuator.Name),
                                            Resource.ActuatorControlsViewModel_StartCommandWatchdog_Actuator_Command_Failed);
        }

        // Re-queries once more so the enabled state reflects any pending flags just reset above.
        Invalidate();
    }

    /// <summary>
    /// Maps functions to sort groups: Air and Wash share 0, Boom and any other function get 1, and
    /// None gets int.MaxValue. Comparing Wash with Boom gives 0.CompareTo(1) = -1, so Wash sorts
    /// first. Air against Wash gives 0, which leaves the order to the next key.
    /// </summary>
    private sealed class ActuatorFunctionSortComparer : IComparer<SprayerActuatorFunction>
    {
        public int Compare(SprayerActuatorFunction x, SprayerActuatorFunction y)
        {
            static int GetSortValue(SprayerActuatorFunction function)
                => function switch
                {
                    SprayerActuatorFunction.None => int.MaxValue,
                    SprayerActuatorFunction.Air => 0,
                    SprayerActuatorFunction.Wash => 0,
                    SprayerActuatorFunction.Boom => 1,
                    _ => 1
                };

            if (x == y)
            {
                return 0;
            }

            return GetSortValue(x).CompareTo(GetSortValue(y));
        }
    }

    /// <summary>
    /// To make sure that we sort mains after sections properly, we can't use the button number, but rather the actual
    /// boom number. By doing this, the sort works out to be what you wanted.
    /// </summary>
    private sealed class ActuatorBoomSortComparer : IComparer<ISprayerActuator>
    {
        /// <summary>
        /// Boom actuators compare by BoomNumber, and every other actuator gets int.MinValue. Within
        /// one function group, non-boom actuators therefore sort ahead of booms and tie with each
        /// other, leaving the name key to decide. A null actuator sorts before a non-null one.
        /// </summary>
        public int Compare(ISprayerActuator x, ISprayerActuator y)
        {
            int GetBoomSortNumber(ISprayerActuator actuator)
            {
                if (actuator.ActuatorFunction == SprayerActuatorFunction.Boom)
                {
                    return actuator.BoomNumber;
                }

                return int.MinValue;
            }

            if (x == y)
            {
                return 0;
            }

            if (y is null)
            {
                return 1;
            }

            if (x is null)
            {
                return -1;
            }

            return GetBoomSortNumber(x).CompareTo(GetBoomSortNumber(y));
        }
    }
}
