/*
 * Shows combine observation dialogs at plot start and plot completion while a harvest is running.
 * OnEnterHarvest creates the channel, the plot queue and the completion map, saves and turns off
 * the automatic observation popup, and subscribes to the device's plot events. Both events need
 * OnEnterHarvest to have run, because they dereference those fields with the null-forgiving
 * operator. Each plot event writes a dialog-opening delegate into the channel, and
 * ShowObservation, the channel's handler, runs it and waits for the screen to hide. OnExitHarvest
 * undoes all of this, and DisposeAsync calls it.
 */
#nullable enable

namespace ELBELIA.Cone;

using System.Collections.Concurrent;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using ELBELIA.Cone.Device;
using ELBELIA.Devices;
using DorneBex.Core;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

public class ConeHarvestService : IHarvestService, IAsyncDisposable
{
    private readonly ConeController _coneController;
    private readonly ConeDevice _coneDevice;
    private readonly ICombineObservationManager _combineObservationManager;

    /// <summary>
    /// Maps each shown screen to the completion that its ShowObservation call awaits; null outside
    /// a harvest.
    /// </summary>
    private ConcurrentDictionary<IScreenChangeMessage, TaskCompletionSource<bool>>? _completions;
    private DataChannel<Func<Task<IScreenChangeMessage>>>? _observationQueue;
    /// <summary>
    /// Pairs starts with completions in order: if plots A and B start and then one plot completes,
    /// A is the plot dequeued.
    /// </summary>
    private ConcurrentQueue<PlotPosition>? _queuedPlots;
    /// <summary>
    /// Null means there is nothing to restore, so running OnExitHarvest a second time leaves the
    /// setting alone.
    /// </summary>
    private bool? _previousAutomaticObservationPopupEnabled;

    public ConeHarvestService(
        ConeController coneController,
        ConeDevice coneDevice,
        ICombineObservationManager combineObservationManager)
    {
        _coneController = coneController ?? throw new ArgumentNullException(nameof(coneController));
        _coneDevice = coneDevice ?? throw new ArgumentNullException(nameof(coneDevice));
        _combineObservationManager = combineObservationManager ?? throw new ArgumentNullException(nameof(combineObservationManager));
    }

    /// <inheritdoc />
    public IEnumerable<HarvestButton> HarvestButtons => Array.Empty<HarvestButton>();

    public Task OnEnterHarvest(HarvestConfiguration harvestConfiguration)
    {
        // ShowObservation is given as the handler for each delegate written to the channel.
        _observationQueue = DataChannel.CreateUnbounded<Func<Task<IScreenChangeMessage>>>(ShowObservation);
        _queuedPlots = new ConcurrentQueue<PlotPosition>();
        _completions = new ConcurrentDictionary<IScreenChangeMessage, TaskCompletionSource<bool>>();

        // Disable the automatic display of the observation.
        _previousAutomaticObservationPopupEnabled = _combineObservationManager.IsAutomaticObservationPopupEnabled;
        // The earlier value is saved first so that OnExitHarvest can restore it.
        _combineObservationManager.IsAutomaticObservationPopupEnabled = false;
        _coneDevice.PlotStarted += WhenPlotStarts;
        _coneDevice.PlotCompleted += WhenPlotCompletes;

        return Task.CompletedTask;
    }

    public Task OnExitHarvest()
    {
        _coneDevice.PlotStarted -= WhenPlotStarts;
        _coneDevice.PlotCompleted -= WhenPlotCompletes;

        if (_previousAutomaticObservationPopupEnabled is bool previousEnabled)
        {
            _combineObservationManager.IsAutomaticObservationPopupEnabled = previousEnabled;
            _previousAutomaticObservationPopupEnabled = null;
        }

        _queuedPlots = null;
        // Cancels the completions still pending, so ShowObservation calls that are waiting on a
        // screen end instead of hanging.
        _completions?.ForEach(kvp => kvp.Value.TrySetCanceled());
        _completions?.Clear();
        _completions = null;

        _observationQueue?.Dispose();

        return Task.CompletedTask;
    }

    private async Task ShowObservation(Func<Task<IScreenChangeMessage>> action, CancellationToken token)
    {
        var completion = new TaskCompletionSource<bool>();
        // The completion is created before the dialog opens, and AddOrUpdate replaces any earlier
        // entry for the same screen.
        var screen = await action();
        _completions!.AddOrUpdate(screen, _ => completion, (_, _) => completion);

        void HiddenReceiver(object? sender, EventArgs e)
        {
            if (sender is not IScreenChangeMessage screen)
            {
                return;
            }

            // The handler removes itself, so each screen completes its wait at most once.
            screen.Hidden -= HiddenReceiver;
            if (_completions is { } completions && completions.TryGetValue(screen, out var completion))
            {
                completion.TrySetResult(true);
            }
        }

        screen.Hidden += HiddenReceiver;
        try
        {
            // A screen that is already hidden before the handler was attached would never raise
            // Hidden, so its wait completes at once.
            if (!screen.IsShowing)
            {
                completion.TrySetResult(true);
            }

            await completion.Task.WithCancellation(token);
            // Adds a short cancellable pause after the screen hides before the handler returns.
            await Task.Delay(10, token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void WhenPlotCompletes(object? sender, CollectionEventArgs e)
    {
        // A completion with no recorded start is ignored.
        if (!_queuedPlots!.TryDequeue(out var plot))
        {
            return;
        }

        // The plot was dequeued even when no dialog follows, which keeps later starts and
        // completions paired.
        if (_combineObservationManager?.CombineObservationButton?.HasPostHarvestTraits is not true)
        {
            return;
        }

        _observationQueue!.TryWrite(() => _combineObservationManager.CombineObservationButton.ShowDialog(new[] { plot }, TraitCollectionTime.PostHarvest));
    }

    private void WhenPlotStarts(object? sender, CollectionEventArgs e)
    {
        if (_combineObservationManager is null)
        {
            return;
        }

        // Uses the controller's most recent GPS plot start as the plot that this event belongs to.
        var plot = _coneController.LastGpsPlotStarted;
        // Enqueued before the pre-harvest trait check so that the completion handler still finds
        // it.
        _queuedPlots!.Enqueue(plot);

        // Queue popup only if we have pre-traits.
        if (_combineObservationManager?.CombineObservationButton?.HasPreHarvestTraits is not true)
        {
            return;
        }

        _observationQueue!.TryWrite(() => _combineObservationManager.CombineObservationButton.ShowDialog(new[] { plot }, TraitCollectionTime.PreHarvest));
    }

    public async ValueTask DisposeAsync()
    {
        // Also safe after an earlier OnExitHarvest, because each step there is guarded by a null
        // check.
        await this.OnExitHarvest();
    }
}
