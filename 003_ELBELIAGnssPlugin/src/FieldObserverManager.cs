/*
 * Keeps one current inner field observer for the active map and exposes it through IFieldObserver,
 * so consumers can hold a single singleton while the real observer is rebuilt underneath. When the
 * map manager reports a new active map, or the loaded storage changes its AB line settings or plot
 * dimensions, InvalidateFieldObserverImplementation reads the AB lines from storage and either
 * builds a new observer or clears it. UpdateFieldObserver performs every swap: it detaches from
 * and disposes the old observer, then attaches to the new one and re-raises its events as the
 * manager's own. With no inner observer, most members return null, zero or false, setters are
 * ignored, and a few members throw.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core;
using DorneBex.Core.Timers;
using GARRINIX.Positioning;
using GARRINIX.Units;
using Microsoft.Extensions.Logging;
    
namespace ELBELIA.Gnss.Plugin
{
    [Injectable<IFieldObserver>(InjectAs.Singleton)]
    public class FieldObserverManager : IFieldObserver
    {
        private readonly GnssAttachment _gnssAttachment;
        private readonly IGnssPlugin _gnssPlugin;
        private readonly ILogger _logger;
        private readonly ILoggerFactory _loggerFactory;
        private readonly IMapProjectManager _mapProjectManager;
        private readonly IPreciseTimerProvider _timerProvider;
        /// <summary>
        /// The observer that most members delegate to. It is null until the first active-map change
        /// or UpdateAbLines call, and it is null again whenever the map is not loaded or has no AB
        /// lines.
        /// </summary>
        private IFieldObserver? _fieldObserverImplementation;

        /// <summary>
        /// The observer replaced by the most recent swap, which has already been disposed by then.
        /// It is read only when an AdjustPositionChanged handler is removed while no current
        /// observer exists.
        /// </summary>
        private IFieldObserver? _lastSubscribed;

        public FieldObserverManager(
            GnssAttachment gnssAttachment,
            IMapProjectManager mapProjectManager,
            IPreciseTimerProvider timerProvider,
            IGnssPlugin plugin,
            ILoggerFactory loggerFactory)
        {
            _mapProjectManager = mapProjectManager;
            _timerProvider = timerProvider;

            // No inner observer exists until this event fires or UpdateAbLines is called.
            _mapProjectManager.ActiveMapChanged += OnActiveMapActiveMapChanged;
            _gnssAttachment = gnssAttachment;
            _gnssPlugin = plugin;
            // Only the logger factory is null-checked. It is needed here and again for every
            // FieldObserver created later.
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

            _logger = _loggerFactory.CreateLogger<FieldObserverManager>();
        }

        /// <summary>
        /// Both plot events are re-raised with the manager, not the inner observer, as sender.
        /// </summary>
        public event EventHandler<PlotEventArgs>? PlotEntered;
        public event EventHandler<PlotEventArgs>? PlotExited;

        /// <summary>
        /// Dispose of all resources send to this object
        /// </summary>
        public void Dispose()
        {
            // UpdateFieldObserver disposes each outgoing observer when it swaps, so this only
            // covers the one still current.
            _fieldObserverImplementation?.Dispose();
        }

        /// <summary>
        /// The property that has the ID to identify the Bottom left latitude.
        /// </summary>
        public DeviceProperty? ABProjectedBottomLeftLatitudeProperty => _fieldObserverImplementation?.ABProjectedBottomLeftLatitudeProperty;

        /// <summary>
        /// The property that has the ID to identify the Bottom left longitude.
        /// </summary>
        public DeviceProperty? ABProjectedBottomLeftLongitudeProperty => _fieldObserverImplementation?.ABProjectedBottomLeftLongitudeProperty;

        public SpatialPlot? CurrentPlot => _fieldObserverImplementation?.CurrentPlot;

        /// <summary>
        /// Interpolated position
        /// </summary>
        public GnssPosition? InterpolatedPosition => _fieldObserverImplementation?.InterpolatedPosition;

        /// <summary>
        /// Last tracking error. Positive value is too far to the left, negative too far to the right. Zero is right on center
        /// </summary>
        public double LastTripError => _fieldObserverImplementation!.LastTripError;

        /// <summary>
        /// The track point used to calculate <see cref="LastTripError"/> and <see cref="DistanceToTrip"/>
        /// </summary>
        public GnssPosition? LastTripPoint => _fieldObserverImplementation?.LastTripPoint;

        /// <summary>
        /// Distance from the center of the tracking band. It's negative if you're too far to the right, positive if too far to the left. Zero is right on center
        /// </summary>
        public GeoDistance DistanceToTrip => _fieldObserverImplementation!.DistanceToTrip;

        public FieldABLine? LocalAbLine => _fieldObserverImplementation?.LocalAbLine;

        public IMapProjectManager? MapProject => _fieldObserverImplementation?.MapProject;

        /// <summary>
        /// Whether the storage is tracking the ABLine or not
        /// </summary>
        public bool TripTrackingEnabled
        {
            // Reads false when there is no observer. The setter then drops the value instead of
            // storing it, so a newly built observer starts with whatever it was constructed with,
            // which is enabled at both construction sites here.
            get => _fieldObserverImplementation?.TripTrackingEnabled ?? false;
            set
            {
                if (_fieldObserverImplementation is not null)
                {
                    _fieldObserverImplementation.TripTrackingEnabled = value;
                }
            }
        }

        public TimeSpan EntryEventOffset
        {
            // Reads TimeSpan.Zero when there is no observer. As with TripTrackingEnabled, a value
            // set at that time is discarded and not applied to the next observer; the same holds
            // for ExitEventOffset.
            get => _fieldObserverImplementation?.EntryEventOffset ?? TimeSpan.Zero;
            set
            {
                if (_fieldObserverImplementation != null)
                {
                    _fieldObserverImplementation.EntryEventOffset = value;
                }
            }
        }

        public TimeSpan ExitEventOffset
        {
            get => _fieldObserverImplementation?.ExitEventOffset ?? TimeSpan.Zero;
            set
            {
                if (_fieldObserverImplementation != null)
                {
                    _fieldObserverImplementation.ExitEventOffset = value;
                }
            }
        }

        public FieldCreator? FieldCreator => _fieldObserverImplementation?.FieldCreator;

        public GnssPosition? FieldEntry => _fieldObserverImplementation?.FieldEntry;

        /// <summary>
        /// Like LastTripError and DistanceToTrip, this dereferences the inner observer without a
        /// null check, so it throws NullReferenceException when none exists.
        /// </summary>
        public double MarginOfError => _fieldObserverImplementation!.MarginOfError;

        public bool IsUsingOffsets
        {
            get
            {
                // Reads the attachment rather than the inner observer, so this works even when no
                // observer exists. Only TripOrigin.OffsetPosition counts as using offsets.
                if(_gnssAttachment.TripOrigin == TripOrigin.OffsetPosition)
                {
                    return true;
                }

                return false;
            }
        }

        #region Temporary
        public PlotDimension PlotDimensions => _fieldObserverImplementation?.PlotDimensions ?? FieldCreator!.PlotDimensions;
        public GnssPosition? AdjustedPosition => _fieldObserverImplementation?.AdjustedPosition;
        public SpatialPlot? EstimatedPlotPosition => _fieldObserverImplementation?.EstimatedPlotPosition;

        [Obsolete]
        public event EventHandler<FieldLocationEventArgs>? AdjustPositionChanged
        {
            // Handlers go straight onto the observer that is current at subscription time and are
            // not moved when UpdateFieldObserver swaps it, unlike the events the manager
            // re-raises. With no observer, the subscription is logged and dropped.
            add
            {
                if (_fieldObserverImplementation == null)
                {
                    _logger.LogWarning("Cannot subscribe to adjusted position event because there is no active field observer");
                    return;
                }
                _fieldObserverImplementation.AdjustPositionChanged += value;
            }
            remove
            {
                if (_fieldObserverImplementation == null)
                {
                    _logger.LogWarning("Cannot unsubscribe from adjusted position event because there is no active field observer");
                    // Falls back to the most recently replaced observer, the only other object a
                    // handler could still be attached to.
                    if(_lastSubscribed != null)
                    {
                        _logger.LogWarning("Unsubscribing from last field observer");
                        _lastSubscribed.AdjustPositionChanged -= value;
                        return;
                    }

                    _logger.LogError("Failed to unsubscribe from adjusted position loop");
                    return;
                }

                _fieldObserverImplementation.AdjustPositionChanged -= value;
            }
        }
        #endregion

        /// <summary>
        /// The manager raises these events itself from forwarded inner events, so handlers attached
        /// here keep working across observer swaps.
        /// </summary>
        public event EventHandler? TripTrackingChanged;
        public event EventHandler<TripEventArgs>? Trip;

        public event EventHandler<FieldLocationEventArgs>? FieldEntered;
        public event EventHandler<FieldLocationEventArgs>? FieldExited;

        public event EventHandler<GnssPosition>? LastTripPointChanged;

        public event EventHandler<AdditionalOffsetEventArgs>? PreviewApplyForwardOffset;
        public event EventHandler<AdditionalOffsetEventArgs>? PreviewApplyLeftOffset;

        /// <summary>
        ///     Gets the last region based on the tracked position
        /// </summary>
        public FieldRegion? GetLastRegion()
        {
            return _fieldObserverImplementation?.GetLastRegion();
        }

        public void RegisterDependencyProperties(GnssAttachment attachment)
        {
            _fieldObserverImplementation?.RegisterDependencyProperties(attachment);
        }

        public void UnregisterDependencyProperties(GnssAttachment attachment)
        {
            _fieldObserverImplementation?.UnregisterDependencyProperties(attachment);
        }

        public async Task UpdateAbLines(FieldABLine[] abLines)
        {
            // Builds an observer on demand from the current map storage, so AB lines can be
            // supplied before any map change has created one. UpdateFieldObserver makes it current
            // before the lines are passed on below.
            if (_fieldObserverImplementation == null)
            {
                var storage = _mapProjectManager.MapAccess.Storage;
                UpdateFieldObserver(new FieldObserver(
                                      storage,
                                      _timerProvider,
                                      _gnssPlugin,
                                      _loggerFactory.CreateLogger<FieldObserver>(),
                                      enableTripTracking: true,
                                      observerName: null));
            }

            await _fieldObserverImplementation!.UpdateAbLines(abLines);
        }

        public event EventHandler<GnssPositionReceivedEventArgs>? PositionReceived;
        /// <summary>
        /// Lock and Unlock do nothing when no observer exists.
        /// </summary>
        public void Lock()
        {
            if(_fieldObserverImplementation is not null)
            {
                _fieldObserverImplementation.Lock();
            }
        }

        public void Unlock()
        {
            if (_fieldObserverImplementation is not null)
            {
                _fieldObserverImplementation.Unlock();
            }
        }

        /// <summary>
        /// Passing null clears the current observer, and every swap or clear goes through here.
        /// </summary>
        public void UpdateFieldObserver(FieldObserver? newFieldObserver)
        {
            // This detach list must match the attach list below exactly, or the old observer stays
            // wired to the manager's events.
            if (_fieldObserverImplementation != null)
            {
                _fieldObserverImplementation.TripTrackingChanged -= OnTripTrackingChanged;
                _fieldObserverImplementation.Trip -= OnTrip;
                _fieldObserverImplementation.FieldEntered -= OnFieldEntered;
                _fieldObserverImplementation.FieldExited -= OnFieldExited;
                _fieldObserverImplementation.LastTripPointChanged -= OnLastTripPointChanged;
                _fieldObserverImplementation.PreviewApplyForwardOffset -= OnApplyForwardOffset;
                _fieldObserverImplementation.PreviewApplyLeftOffset -= OnApplyLeftOffset;
                _fieldObserverImplementation.PositionReceived -= OnPositionReceived;
                _fieldObserverImplementation.PlotEntered -= OnPlotEntered;
                _fieldObserverImplementation.PlotExited -= OnPlotExited;
            }

            // The old observer releases its dependency properties on _gnssAttachment and is
            // disposed before the new one registers its own on the same attachment.
            _fieldObserverImplementation?.UnregisterDependencyProperties(_gnssAttachment);
            _fieldObserverImplementation?.Dispose();
            // This is null when the manager had no observer before the call.
            _lastSubscribed = _fieldObserverImplementation;
            _fieldObserverImplementation = newFieldObserver;
            _fieldObserverImplementation?.RegisterDependencyProperties(_gnssAttachment);

            if (_fieldObserverImplementation != null)
            {
                // MapAccess and MapContext are null-conditioned here, so logging tolerates a
                // missing map.
                _logger.LogInformation("Updated field observer implementation for map {Name}", _mapProjectManager.MapAccess?.MapContext?.Name);
                _fieldObserverImplementation.TripTrackingChanged += OnTripTrackingChanged;
                _fieldObserverImplementation.Trip += OnTrip;
                _fieldObserverImplementation.FieldEntered += OnFieldEntered;
                _fieldObserverImplementation.FieldExited += OnFieldExited;
                _fieldObserverImplementation.LastTripPointChanged += OnLastTripPointChanged;
                _fieldObserverImplementation.PreviewApplyForwardOffset += OnApplyForwardOffset;
                _fieldObserverImplementation.PreviewApplyLeftOffset += OnApplyLeftOffset;
                _fieldObserverImplementation.PositionReceived += OnPositionReceived;
                _fieldObserverImplementation.PlotEntered += OnPlotEntered;
                _fieldObserverImplementation.PlotExited += OnPlotExited;
            }
        }

        protected virtual void OnFieldEntered(object? sender, FieldLocationEventArgs e)
        {
            FieldEntered?.Invoke(this, e);
        }

        protected virtual void OnFieldExited(object? sender, FieldLocationEventArgs e)
        {
            FieldExited?.Invoke(this, e);
        }

        protected virtual void OnLastTripPointChanged(object? sender, GnssPosition e)
        {
            LastTripPointChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Unlike FieldEntered and the plot events, Trip and TripTrackingChanged pass on the inner
        /// observer as sender. TripTrackingChanged also replaces the incoming args with
        /// EventArgs.Empty.
        /// </summary>
        protected virtual void OnTrip(object? sender, TripEventArgs e)
        {
            Trip?.Invoke(sender, e);
        }

        protected virtual void OnTripTrackingChanged(object? sender, EventArgs e)
        {
            TripTrackingChanged?.Invoke(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Rebuilds or clears the inner observer from whatever storage the map manager currently
        /// exposes.
        /// </summary>
        private async Task InvalidateFieldObserverImplementation()
        {
            var storage = _mapProjectManager.MapAccess.Storage;
            // Detaching first keeps these handlers from being added twice, because they are
            // re-added at the end whenever the storage is loaded. An unloaded storage is left
            // without them.
            _mapProjectManager.MapAccess.SettingChanged -= WhenActiveStorageSettingChanges;
            _mapProjectManager.MapAccess.MapInfoUpdated -= WhenActiveStorageMapInfoChanges;

            if (_mapProjectManager.MapAccess.IsLoaded)
            {
                // For example, a loaded storage with two AB lines gets a new observer. A loaded
                // storage with none has its observer cleared but stays subscribed to setting and
                // map-info changes.
                var abLines = await storage.TryGetABLines();
                if (abLines.Any())
                {
                    // AB Line found. Create a new field observer based on the AB Line.
                    FieldObserver? observer = new FieldObserver(
                                                          storage,
                                                          _timerProvider,
                                                          _gnssPlugin,
                                                          _loggerFactory.CreateLogger<FieldObserver>(),
                                                          enableTripTracking: true,
                                                          observerName: null);
                    // The AB lines are fetched again and handed to the observer before
                    // UpdateFieldObserver makes it current, so it is already populated when the
                    // manager starts forwarding its events.
                    var found = await storage.TryGetABLines();
                    if (found.Any())
                    {
                        // Update the abline loops in the field observer
                        await observer.UpdateAbLines(found);
                    }
                    UpdateFieldObserver(observer);
                    observer = null;
                }
                else
                {
                    // Could not find an ab line in storage, so make this field observer null.

                    _logger.LogDebug("Storage {MapName} loaded, but does not have an AB line",  _mapProjectManager.MapAccess.MapContext.Name);
                    UpdateFieldObserver(null);
                }

                _mapProjectManager.MapAccess.SettingChanged += WhenActiveStorageSettingChanges;
                _mapProjectManager.MapAccess.MapInfoUpdated += WhenActiveStorageMapInfoChanges;
            }
            else
            {
                // The storage was not loaded.
                _logger.LogDebug("Map storage isn't loaded so field observer implementation does not exist");

                UpdateFieldObserver(null);
            }
        }

        private void OnApplyForwardOffset(object? sender, AdditionalOffsetEventArgs e)
        {
            PreviewApplyForwardOffset?.Invoke(sender, e);
        }

        private void OnApplyLeftOffset(object? sender, AdditionalOffsetEventArgs e)
        {
            PreviewApplyLeftOffset?.Invoke(sender, e);
        }

        private void OnPlotEntered(object? sender, PlotEventArgs e)
        {
            PlotEntered?.Invoke(this, e);
        }

        private void OnPlotExited(object? sender, PlotEventArgs e)
        {
            PlotExited?.Invoke(this, e);
        }

        private void OnPositionReceived(object? sender, GnssPositionReceivedEventArgs e)
        {
            PositionReceived?.Invoke(sender, e);
        }

        /// <summary>
        /// When the map storage changes, update the event handlers
        /// </summary>
        private async void OnActiveMapActiveMapChanged(object? sender, AsyncEventArgs e)
        {
            // This handler is async void, and the rebuild runs through the args' HandleAsync. The
            // storage handlers below follow the same pattern.
            await e.HandleAsync(async () =>
            {
                await InvalidateFieldObserverImplementation();
            });
        }

        private async void WhenActiveStorageMapInfoChanges(object? sender, MapInfoUpdatedEventArgs e)
        {
            // Not loaded yet
            if (_fieldObserverImplementation?.FieldCreator?.PlotDimensions is null)
            {
                return;
            }

            // A rebuild happens only when the storage's plot dimensions differ from those of the
            // current observer's field creator. Without a current observer that has plot
            // dimensions, the update is ignored above.
            await e.HandleAsync(async () =>
            {
                var activePlotDimensions = _fieldObserverImplementation.FieldCreator.PlotDimensions;
                if (activePlotDimensions != await _mapProjectManager.MapAccess.Storage!.GetPlotDimensions())
                {
                    await InvalidateFieldObserverImplementation();
                }
            });
        }

        private async void WhenActiveStorageSettingChanges(object? sender, SettingChangedEventArgs e)
        {
            // Only the settings named "ABLine" or "ABLines" trigger a rebuild; every other setting
            // change is ignored.
            if(e.Name == "ABLine"
               || e.Name == "ABLines"
               )
            {
                await e.HandleAsync(async () =>
                {
                    await InvalidateFieldObserverImplementation();
                });
            }
        }
    }
}
