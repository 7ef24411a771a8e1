/*
 * During a harvest in automatic spray mode, listens to the sprayer's plot start and completion
 * events and turns them into pre- and post-harvest observation dialog requests. Requests go into a
 * channel whose handler, ShowObservation, opens each dialog and waits until it is hidden. While
 * active, the observation manager's automatic popup is switched off, and its earlier setting is
 * restored on exit. OnEnterHarvest creates the queue, plot list and completion map the event
 * handlers use, so it must run before any plot event. OnExitHarvest unsubscribes and tears that
 * state down. Separately, a pending harvest exit waits for sensor data to save behind a progress
 * message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Properties;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Sprayer;

/// <summary>
/// The harvest services for the sprayers that will receive sensor data and map 
/// that data to the map.
/// </summary>
[Injectable(InjectAs.Singleton)]
[Injectable<IHarvestService>(InjectAs.ForwardSingleton)]
public class SprayerHarvestService : IHarvestService, IAsyncDisposable
{
    private readonly SprayController _sprayerController;

    private readonly ISprayerDevice _sprayerDevice;

    /// <summary>
    /// Maps each shown dialog message to the completion ShowObservation awaits; it stays null
    /// outside an automatic-mode harvest.
    /// </summary>
    private ConcurrentDictionary<IScreenChangeMessage, TaskCompletionSource<bool>> _completions = null!;

    private readonly ICombineObservationManager _observationManager;
    private DataChannel<Func<Task<IScreenChangeMessage>>>? _observationQueue = null;
    private ConcurrentQueue<PlotPosition>? _queuedPlots = null;
    /// <summary>
    /// Popup setting found on entry, kept so exit can restore it; null means there is nothing to
    /// restore.
    /// </summary>
    private bool? _previousAutomaticObservationPopupEnabled;

    public SprayerHarvestService(
        SprayController sprayerController, 
        ISprayerDevice sprayerDevice, 
        ICombineObservationManager combineObservationManager)
    {
        _sprayerController = sprayerController
            ?? throw new ArgumentNullException(nameof(sprayerController));

        _sprayerDevice = sprayerDevice 
            ?? throw new ArgumentNullException(nameof(sprayerDevice));

        _observationManager = combineObservationManager 
            ?? throw new ArgumentNullException(nameof(combineObservationManager));

        // Registered in the constructor, not on entry, so the save wait runs for every harvest
        // exit, whatever the spray mode.
        WeakReferenceMessenger.Default.RegisterSafe<HarvestExitPendingMessage>(this,
                    WhenHarvestExitPending);
    }

    /// <inheritdoc />
    public IEnumerable<HarvestButton> HarvestButtons => Array.Empty<HarvestButton>();

    public Task OnEnterHarvest(HarvestConfiguration harvestConfiguration)
    {

        // only monitor the sprayer sensors during automatic sprayer control
        // mode.
        if (_sprayerDevice.SprayMode == SprayMode.Manual)
        {
            // Manual mode attaches no plot hooks and stores no previous setting, so exit leaves
            // this value on.
            _observationManager.IsAutomaticObservationPopupEnabled = true;
            return Task.CompletedTask;
        }

        // Fresh state on each entry, so nothing from an earlier harvest carries over.
        _observationQueue = DataChannel.CreateUnbounded<Func<Task<IScreenChangeMessage>>>(ShowObservation);
        _queuedPlots = new ConcurrentQueue<PlotPosition>();
        _completions = new ConcurrentDictionary<IScreenChangeMessage, TaskCompletionSource<bool>>();

        // Read before it is overwritten so OnExitHarvest can put it back.
        _previousAutomaticObservationPopupEnabled = _observationManager.IsAutomaticObservationPopupEnabled;
        _observationManager.IsAutomaticObservationPopupEnabled = false;
        _sprayerDevice.PlotStarted += WhenPlotStarts;
        _sprayerDevice.PlotCompleted += WhenPlotCompletes;
        
        return Task.CompletedTask;
    }

    private async Task ShowObservation(Func<Task<IScreenChangeMessage>> action, CancellationToken token)
    {
        // Created before the dialog opens so the Hidden handler can find it through _completions.
        var completion = new TaskCompletionSource<bool>();
        var message = await action();

        // A repeated message replaces its earlier completion, so the handler completes the one
        // being awaited here.
        _completions.AddOrUpdate(message, a => completion, (a, b) => completion);

        // This will create a memory leak if the combine observation view is
        // not shown before it is closed (never show the popup). This should 
        // not happen very often.
        EventHandler<AsyncEventArgs>? onHidden = null;
        // The handler removes itself and completes the stored entry; after exit _completions is
        // null and nothing is completed.
        onHidden = (sender, e) =>
        {
            if (sender is not IScreenChangeMessage hiddenMessage)
            {
                return;
            }

            hiddenMessage.Hidden -= onHidden;

            if (_completions is { } completions && completions.TryGetValue(hiddenMessage, out var storedCompletion))
            {
                storedCompletion.TrySetResult(true);
            }
        };
        message.Hidden += onHidden;
        
        try
        {
            // A dialog already closed may never raise Hidden, so the wait is released at once
            // instead of blocking.
            if (!message.IsShowing)
            {
                completion.TrySetResult(true);
            }

            // Cancellation ends the wait quietly through the empty catch below.
            await completion.Task.WithCancellation(token);
            await Task.Delay(10, token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void WhenPlotCompletes(object sender, CollectionEventArgs e)
    {
        if (_observationManager is null)
        {
            return;
        }

        // Completions pair with the oldest started plot in order; the dequeue comes before the
        // trait check so the queue stays aligned even when no dialog opens.
        if (!_queuedPlots!.TryDequeue(out var plot))
        {
            return;
        }

        if (_observationManager?.CombineObservationButton?.HasPostHarvestTraits != true)
        {
            return;
        }

        // The lambda defers ShowDialog until the channel handler runs it.
        _observationQueue!.TryWrite(()
            => _observationManager!.CombineObservationButton!.ShowDialog(
                new List<PlotPosition> { plot }, TraitCollectionTime.PostHarvest));
    }

    private void WhenPlotStarts(object sender, CollectionEventArgs e)
    { 
        if(_observationManager is null)
        {
            return;
        }

        // Captured now, since a later plot may replace LastGpsPlotStarted before this one
        // completes.
        var plot = _sprayerController.LastGpsPlotStarted;

        // Queued even without pre-harvest traits so WhenPlotCompletes finds a matching plot.
        _queuedPlots!.Enqueue(plot);

        if (_observationManager?.CombineObservationButton?.HasPreHarvestTraits != true)
        {
            return;
        }

        _observationQueue!.TryWrite(()
            => _observationManager.CombineObservationButton!.ShowDialog(
                new List<PlotPosition> { plot }, TraitCollectionTime.PreHarvest));
    }

    /// <inheritdoc/>
    public Task OnExitHarvest()
    {
        _sprayerDevice.PlotStarted -= WhenPlotStarts;
        _sprayerDevice.PlotCompleted -= WhenPlotCompletes;
        if (_previousAutomaticObservationPopupEnabled is bool previousEnabled)
        {
            _observationManager.IsAutomaticObservationPopupEnabled = previousEnabled;
            _previousAutomaticObservationPopupEnabled = null;
        }

        _queuedPlots = null;

        // Cancelling releases any await still pending in ShowObservation before the map is
        // dropped.
        _completions?.ForEach(kvp => kvp.Value.TrySetCanceled());
        _completions?.Clear();
        _completions = null!;

        _observationQueue?.Dispose();

        return Task.CompletedTask;
    }

    ///<inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        await OnExitHarvest();
    }

    private async void WhenHarvestExitPending(object recipient, HarvestExitPendingMessage message)
    {
        await message.HandleAsync(async ValueTask () =>
        {
            using var cancellationTokenSource = new CancellationTokenSource();

            // The progress message stays open until the save wait ends and is closed when the
            // using scope exits.
            await using var _ = await ProgressMessage.ShowAsync(Resources.SprayerHarvestService_Saving_sprayer_sensor_data);

            await _sprayerController.WaitForSensorDataToSave(cancellationTokenSource.Token).ConfigureAwait(false);

            await cancellationTokenSource.CancelAsync();
        }).ConfigureAwait(false);
    }
}
