/*
 * Implements a "Prime" button that primes the sprayer's booms one after another once the user
 * confirms. A click builds a warning that mentions enabling air when the device has an air
 * actuator that is off, and states the prime duration; the choice comes back through a task
 * completion source. After Proceed, an indeterminate, cancellable progress message wraps
 * PrimeBoomsSequentially. That method first turns off booms that are already on, then turns on air
 * if needed, then runs TryPrimeBoom on each boom in order. Cancellation ends the run quietly,
 * while errors are logged and reported, and cleanup turns off any boom still on.
 */
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Device.Actuators;
using DorneBex.Core;
using DorneBex.Core.Timers;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;
using TimeSpan = System.TimeSpan;

namespace ELBELIA.Sprayer.ViewModels;

public partial class PrimeButton : IconButtonViewModel
{
    /// <summary>
    /// Source of the booms, the air actuator and PrimeDuration, all of which are read again at each
    /// step rather than cached.
    /// </summary>
    private readonly ISprayerDevice _sprayerDevice;
    /// <summary>
    /// Passed on to TryPrimeBoom, which creates one one-shot timer per boom from it.
    /// </summary>
    private readonly ITimerProvider _timerProvider;

    public PrimeButton(ISprayerDevice sprayerDevice, ITimerProvider timerProvider, ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        _sprayerDevice = sprayerDevice ?? throw new ArgumentNullException(nameof(sprayerDevice));
        _timerProvider = timerProvider ?? throw new ArgumentNullException(nameof(timerProvider));
        DisplayName = ELBELIA.Sprayer.Properties.Resources.Prime;
    }

    /// <summary>
    /// The user's answer to the confirmation notification; only Proceed lets priming start.
    /// </summary>
    private enum ConfirmationResult
    {
        Cancel,
        Proceed,
    }

    /// <summary>
    /// A click and the generated PrimeCommand both run the same Prime sequence.
    /// </summary>
    protected override Task OnClick() => Prime();

    [RelayCommand]
    private async Task Prime()
    {
        // If air is off then also ask for permission to enable it.
        string message = ELBELIA.Sprayer.Properties.Resources.Would_you_like_to_prime_the_booms;

        // A null AirActuator makes this comparison false, so devices without air keep the plain
        // prompt.
        if (_sprayerDevice.AirActuator?.IsOn == false)
        {
            message = ELBELIA.Sprayer.Properties.Resources.Would_you_like_to_enable_air_and_prime_the_booms;
        }

        var primeInfoMessage =
            string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                ELBELIA.Sprayer.Properties.Resources.Each_boom_will_prime_for__0__ms,
                _sprayerDevice.PrimeDuration);

        message += $"\n{primeInfoMessage}";

        // Each notification action sets the result with TrySetResult, so only the first choice
        // counts and any later one is ignored.
        var confirmationCompletion = new TaskCompletionSource<ConfirmationResult>();

        await UserNotification.Show(
            message: message,
            header: string.Empty,
            severity: NotificationSeverity.Warning,
            priority: NotificationPriority.Normal,
            NotificationAction.ForAction(() => confirmationCompletion.TrySetResult(ConfirmationResult.Proceed), Resource.Proceed),
            NotificationAction.ForAction(() => confirmationCompletion.TrySetResult(ConfirmationResult.Cancel), ELBELIA.Sprayer.Properties.Resources.Cancel));

        // The answer is taken from the completion source, not from the Show call, so nothing
        // continues until the user picks an action.
        var confirmationResult = await confirmationCompletion.Task;

        if (confirmationResult is not ConfirmationResult.Proceed)
        {
            return;
        }

        // Disposed when Prime returns, which is after the finally block below has hidden the
        // progress message.
        using var cancellationTokenSource = new CancellationTokenSource();

        var progressMessage = new ProgressMessage(
            header: null,
            progress: Progress.None,
            indeterminate: true,
            cancellationTokenSource: cancellationTokenSource);

        await progressMessage.Show();

        try
        {
            // The inner try reports failures while the outer finally hides the progress message on
            // every path, including cancellation.
            try
            {
                await PrimeBoomsSequentially(progressMessage.CancellationToken, progressMessage);
            }
            catch (OperationCanceledException)
            {
            }
            catch (TooManySimultaneousActuationsException exception)
            {
                Logger.LogError(exception, "Auto prime failed due to {Exception}", nameof(TooManySimultaneousActuationsException));
                var errorMessage = string.Concat(exception.Message, Environment.NewLine, Environment.NewLine, ELBELIA.Sprayer.Properties.Resources.Make_sure_you_don_t_have_too_many_actuators_set_to_air_or_wash_on_this_module);
                await UserNotification.ShowError(errorMessage, string.Empty);
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Auto prime failed");
                await UserNotification.ShowError(ELBELIA.Sprayer.Properties.Resources.Auto_prime_was_interrupted_due_to_an_error, string.Empty);
            }
        }
        finally
        {
            await progressMessage.Hide();
        }
    }

    private async Task PrimeBoomsSequentially(CancellationToken cancellationToken, IProgressNotifier progress)
    {
        // Each Split creates one share of the overall progress: one per boom, plus one for air
        // when air must be turned on.
        using var progressSplitter = new ProgressSplitter(progress);

        try
        {
            var boomProgresses =
                _sprayerDevice.Booms
                .Select(boom => (actuator: boom, progress: progressSplitter.Split()))
                .ToList();

            // Item1 is the boom actuator; this captures which booms were on before priming began.
            var activeBooms = boomProgresses.Where(pair => pair.Item1.IsOn).ToList();

            // First turn off all active booms.
            IProgressNotifier airProgressNotifier = _sprayerDevice.AirActuator?.IsOn == false
                ? progressSplitter.Split()
                : new NoOpProgressNotifier();

            // Booms are switched off first so that afterwards only one boom is on at a time while
            // priming.
            foreach ((ISprayerActuator boom, IProgressNotifier boomProgress) in activeBooms)
            {
                cancellationToken.ThrowIfCancellationRequested();

                progress.UpdateStatus(
                    string.Format(
                        ELBELIA.Sprayer.Properties.Resources.Turning_off__0_,
                        boom.DisplayName));

                await boom.TurnOffAsyncAndWaitForTransition().ConfigureAwait(false);
                boomProgress.UpdateProgress(Progress.Complete);
            }

            // The non-null check in this condition makes the AirActuator dereferences inside it
            // valid.
            if (_sprayerDevice.AirActuator?.IsOn == false)
            {
                cancellationToken.ThrowIfCancellationRequested();

                progress.UpdateStatus(
                    string.Format(
                        ELBELIA.Sprayer.Properties.Resources.Turning_on__0_,
                        _sprayerDevice.AirActuator.DisplayName));

                await _sprayerDevice.AirActuator.TurnOnAsyncAndWaitForTransition().ConfigureAwait(false);
            }

            // When air was already on or absent, this reports to the no-op notifier and changes
            // nothing.
            airProgressNotifier.UpdateProgress(Progress.Complete);

            // A negative setting is clamped to zero; for example -50 becomes 0 ms, so TryPrimeBoom
            // turns the boom on and straight off again without waiting.
            var primeDuration = TimeSpan.FromMilliseconds(Math.Max(_sprayerDevice.PrimeDuration, 0));

            foreach ((ISprayerActuator boom, IProgressNotifier boomProgress) in boomProgresses)
            {
                await TryPrimeBoom(boom, primeDuration, _timerProvider, boomProgress, progress, cancellationToken);
            }
        }
        finally
        {
            // Runs on success, cancellation and failure, so no boom is left on; each failure is
            // logged and the loop moves on to the next boom.
            foreach (ISprayerActuator boom in _sprayerDevice.Booms.Where(b => b.IsOn))
            {
                progress.UpdateStatus(
                    string.Format(
                        ELBELIA.Sprayer.Properties.Resources.Turning_off__0_,
                        boom.DisplayName));

                try
                {
                    await boom.TurnOffAsyncAndWaitForTransition();
                }
                catch (Exception exception)
                {
                    Logger.LogError(exception, "Failed to turn off {Actuator}", boom.DisplayName);
                }
            }
        }
    }

    /// <summary>
    /// Turns one boom on, holds it for primeDuration, and in its finally turns it off again, even
    /// when cancelled or when waiting fails.
    /// </summary>
    private static async Task TryPrimeBoom(ISprayerActuator boom, TimeSpan primeDuration, ITimerProvider timerProvider, IProgressNotifier boomProgress, IProgressNotifier totalProgress, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            totalProgress.UpdateStatus(
                    string.Format(
                        ELBELIA.Sprayer.Properties.Resources.Turning_on__0_,
                        boom.DisplayName));

            await boom.TurnOnAsyncAndWaitForTransition().ConfigureAwait(false);

            // With a zero duration no timer is created and no wait happens.
            if (primeDuration.TotalMilliseconds > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                totalProgress.UpdateStatus(
                    string.Format(
                        ELBELIA.Sprayer.Properties.Resources.Priming__0_,
                        boom.DisplayName));

                using var timer = timerProvider.CreateOneShotTimer();
                timer.Start(primeDuration);
                // Returns when the timer elapses or ends early when the token is cancelled; the
                // check after it turns a cancellation into OperationCanceledException.
                await timer.ElapsedEvent.WaitAsync(cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
        finally
        {
            // If turning on failed, the boom may be off already, and then its progress share is
            // not marked complete.
            if (boom.IsOn)
            {
                totalProgress.UpdateStatus(
                    string.Format(
                        ELBELIA.Sprayer.Properties.Resources.Turning_off__0_,
                        boom.DisplayName));

                await boom.TurnOffAsyncAndWaitForTransition().ConfigureAwait(false);
                boomProgress.UpdateProgress(Progress.Complete);
            }
        }
    }
}
