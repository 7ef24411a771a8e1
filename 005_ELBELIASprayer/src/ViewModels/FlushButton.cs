/*
 * Runs a boom flush from a button: it asks the user to confirm, then shows a cancellable progress
 * message while the booms are flushed one after another. Booms that are on are first turned off.
 * Each boom is then switched on for the device's flush duration and switched off again. Each boom
 * reports through its own notifier split from the shared progress. Cancellation ends the run
 * quietly, other failures are logged and shown as errors, and a final pass tries to turn off any
 * boom still on.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Device.Actuators;
using ELBELIA.Sprayer.Properties;
using DorneBex.Core.Timers;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Sprayer.ViewModels;

public partial class FlushButton : IconButtonViewModel
{
    private readonly ISprayerDevice _sprayerDevice;
    private readonly ITimerProvider _timerProvider;

    public FlushButton(
        ISprayerDevice sprayerDevice,
        ITimerProvider timerProvider,
        ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        // Both dependencies are checked at construction, so a missing one fails here rather than
        // partway through a flush.
        _sprayerDevice = sprayerDevice ?? throw new ArgumentNullException(nameof(sprayerDevice));
        _timerProvider = timerProvider ?? throw new ArgumentNullException(nameof(timerProvider));

        DisplayName = Resources.Flush;
    }

    protected override Task OnClick()
    {
        // A click and the command generated from the RelayCommand attribute both run the same
        // Flush.
        return Flush();
    }

    [RelayCommand]
    private async Task Flush()
    {
        // Create a strict completion source, so we know the user resulted to a decision
        var confirmationCompletion = new TaskCompletionSource<ConfirmationResult>();

        // Ask the user what to do
        string message = Resources.Would_you_like_to_flush_the_booms;
        // The raw FlushDuration is shown here. A negative value is only clamped to zero later,
        // when the flush runs.
        string prompt = string.Format(CultureInfo.CurrentCulture, Resources.Each_boom_will_flush_for__0__ms, _sprayerDevice.FlushDuration);
        message += $"\n{prompt}";

        await UserNotification.Show(
            message,
            string.Empty,
            NotificationSeverity.Information,
            actions:
            [
                NotificationAction.ForAction(() => confirmationCompletion.TrySetResult(ConfirmationResult.Proceed), ELBELIA.Alta.Properties.Resource.Proceed, isDefault: true),
                NotificationAction.ForAction(() => confirmationCompletion.TrySetResult(ConfirmationResult.Cancel), Resources.Cancel, isDefault: true)
            ]);

        // The flush waits here until one of the two actions completes the source. Because
        // TrySetResult is used, only the first choice counts.
        var action = await confirmationCompletion.Task;
        if (action == ConfirmationResult.Cancel)
            return;

        // This source is handed to the progress message. The flush watches the message's
        // CancellationToken, so cancelling from the message stops the booms.
        CancellationTokenSource cancellationTokenSource = new();

        // Show a progress notification for the duration of the flush
        try
        {
            // Start a progress notification that auto-closes and is cancellable
            ProgressMessage progress = new(
                cancellationTokenSource: cancellationTokenSource);

            await progress.Show();

            // Cancellation is treated as a normal end, so that catch is empty and no error is
            // shown.
            try
            {
                // Sequentially flush each boom
                await FlushBoomsSequentially(progress.CancellationToken, progress);
            }
            catch (OperationCanceledException)
            {
            }
            catch (TooManySimultaneousActuationsException exception)
            {
                // This error gets its own message, which adds a hint about actuators set to air or
                // wash, after the exception text.
                Logger.LogError(exception, "Auto flush failed due to {Exception}", nameof(TooManySimultaneousActuationsException));

                string errorMessage = $"{exception.Message}{Environment.NewLine}{Environment.NewLine}" +
                    Resources.Make_sure_you_don_t_have_too_many_actuators_set_to_air_or_wash_on_this_module;
                await UserNotification.ShowError(
                    errorMessage,
                    string.Empty,
                    []);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Auto flush failed");
                await UserNotification.ShowError(
                    Resources.Auto_flush_was_interrupted_due_to_an_error,
                    string.Empty,
                    []);
            }
            finally
            {
                // The message is hidden before the outer finally disposes the token source, so the
                // source outlives the message that uses it.
                await progress.Hide();
            }
        }
        finally
        {
            cancellationTokenSource.Dispose();
        }
    }

    /// <summary>
    /// Flushes each boom in serial
    /// </summary>
    private async Task FlushBoomsSequentially(CancellationToken cancellationToken, IProgressNotifier progress)
    {
        using ProgressSplitter progressSplitter = new(progress);

        // Pairs are built for every boom before filtering, so booms that are off also get their
        // own progress share.
        try
        {
            // Create a pair of boom, notifier
            var pairs = _sprayerDevice.Booms
                .Select(boom => (boom, boomProgress: progressSplitter.Split()))
                .ToList();

            // Only take the booms that are on
            var booms = pairs
                    .Where(pair => pair.boom.IsOn)
                    .ToList();

            // Booms that are on are turned off first, and each one's share is marked complete once
            // its transition ends.
            foreach (var (boom, boomProgress) in booms)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Turn off the boom
                progress.UpdateStatus(string.Format(Resources.Turning_off__0_, boom.DisplayName));
                await boom.TurnOffAsyncAndWaitForTransition().ConfigureAwait(false);
                boomProgress.UpdateProgress(Progress.Complete);
            }

            // Negative durations clamp to zero. For example, -50 gives TimeSpan.Zero, and
            // TryFlushBoom then turns the boom on and straight off with no wait.
            var flushDuration = TimeSpan.FromMilliseconds(Math.Max(_sprayerDevice.FlushDuration, 0));

            // Every boom is flushed, including those that were off before, in the device's boom
            // order.
            foreach (var (boom, boomProgress) in pairs)
            {
                await TryFlushBoom(boom, flushDuration, _timerProvider, boomProgress, progress, cancellationToken);
            }
        }
        finally
        {
            // Turn off all of the actuators after they are done flushing
            var actuators = _sprayerDevice.Booms.Where(b => b.IsOn);
            // This pass runs after success, cancellation or failure. Each turn-off error is
            // logged, so the remaining booms are still attempted.
            foreach (ISprayerActuator actuator in actuators)
            {
                progress.UpdateStatus(string.Format(Resources.Turning_off__0_, actuator.DisplayName));
                try
                {
                    await actuator.TurnOffAsyncAndWaitForTransition();
                }
                catch (Exception exception)
                {
                    Logger.LogError(exception, "Failed to turn off {Actuator}", actuator.Name);
                }
            }
        }
    }

    /// <summary>
    /// Turns one boom on, waits out the duration on a one-shot timer, and always tries to turn it
    /// off again. Cancellation is checked before switching on and around the wait.
    /// </summary>
    private static async Task TryFlushBoom(ISprayerActuator boom, TimeSpan flushDuration, ITimerProvider timerProvider, IProgressNotifier boomProgress, IProgressNotifier totalProgress, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            totalProgress.UpdateStatus(string.Format(Resources.Turning_on__0_, boom.DisplayName));
            await boom.TurnOnAsyncAndWaitForTransition().ConfigureAwait(false);

            // If there is actually something to do
            if (flushDuration.TotalMilliseconds > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Show progress
                totalProgress.UpdateStatus(string.Format(Resources.Flushing__0_, boom.DisplayName));

                // Wait for a timer
                using var timer = timerProvider.CreateOneShotTimer();
                timer.Start(flushDuration);
                // If the token is cancelled, WaitAsync throws OperationCanceledException, which
                // skips straight to the finally.
                await timer.ElapsedEvent.WaitAsync(cancellationToken).ConfigureAwait(false);

                cancellationToken.ThrowIfCancellationRequested();
            }
        }
        finally
        {
            // The boom is turned off only if it is still on, and its share is completed only in
            // that case.
            if (boom.IsOn)
            {
                totalProgress.UpdateStatus(string.Format(Resources.Turning_off__0_, boom.DisplayName));
                await boom.TurnOffAsyncAndWaitForTransition().ConfigureAwait(false);

                boomProgress.UpdateProgress(Progress.Complete);
            }
        }
    }

    /// <summary>
    /// Carries the user's choice from the notification actions through the TaskCompletionSource.
    /// </summary>
    private enum ConfirmationResult
    {
        Cancel,
        Proceed,
    }
}
