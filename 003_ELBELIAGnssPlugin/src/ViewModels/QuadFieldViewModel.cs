/*
 * Shows a field map with live GNSS guidance. It copies geometries from a geometry manager into
 * OnScreenGeometries and draws markers for field entry, field exit, the last trip point, a
 * trip-bounds polygon and a navigation waypoint. For each position it works out a distance and
 * bearing toward the current collector piece's plots. The constructor subscribes to navigator,
 * geometry manager, field observer and collection-enabled events. OnAppeared takes the
 * FieldCreator from the observer or builds one, then subscribes to position events, and Dispose
 * detaches these handlers. New markers are built on the calling thread but added to
 * OnScreenGeometries through the dispatcher; later updates change those same ScreenGeometry
 * instances in place.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.Properties;
using ELBELIA.Gnss.Plugin.ViewModels.SpatialField;
using ELBELIA.Gnss.Plugin.Views;
using DorneBex.Core;
using SELVEREN.Common.Units;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using GARRINIX.Units;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
    [Injectable(InjectAs.Transient)]
    public partial class QuadFieldViewModel : SpatialFieldViewModelBase<QuadFieldMessage>, IScreenChangeMessageDefaultProvider
    {
        /// <summary>
        /// Source of the base field geometries; its CollectionChanged event is mirrored into
        /// OnScreenGeometries by WhenFieldGeometryChanges.
        /// </summary>
        private readonly IFieldViewGeometryManager _geometryManager;
        /// <summary>
        /// The plugin passed to the constructor, kept nullable; DistanceTripper and FieldObserver
        /// come from casting it to IGnssAttachment.
        /// </summary>
        private readonly IGnssPlugin? _gnssAttachment;
        private readonly INavigator _navigator;
        private readonly IAsyncDispatcher _dispatcher;
        private readonly IMapStorageAccess _storageAccess;
        /// <summary>
        /// Held for the whole of UpdateNavigationInfo, so waypoint creation and the navigation
        /// property writes from overlapping position events do not interleave.
        /// </summary>
        private readonly object _navInfoLock = new();
        /// <summary>
        /// Polygon for the first region's TripBounds, created on first need; when hidden, its
        /// opacity is set to 0 rather than removing it from OnScreenGeometries.
        /// </summary>
        private ScreenGeometry<Polygon2D>? _adjustedfield;

        /// <summary>
        /// Each [ObservableProperty] field gets a generated public property with change
        /// notification; this one holds the bearing formatted to one decimal place.
        /// </summary>
        [ObservableProperty]
        private string _bearingDegrees;
        /// <summary>
        /// Setting the generated property calls OnIsTripTrackingEnabledChanged, which pushes the
        /// value to the field observer; code that only mirrors the observer writes this backing
        /// field directly to skip that push.
        /// </summary>
        [ObservableProperty]
        private bool _isTripTrackingEnabled;
        /// <summary>
        /// Two-decimal number without a unit: either the distance to the nearer collector corner or
        /// the observer's distance to the next trip, depending on PlotIsDestination.
        /// </summary>
        [ObservableProperty]
        private string _navigationDistance;
        [ObservableProperty]
        private bool _navigationEnabled;
        [ObservableProperty]
        private PlotPosition[] _navigationPlots;
        /// <summary>
        /// True means navigate to the plot corner and show plot text; false means show the distance
        /// to the next trip and the "next alley" text.
        /// </summary>
        [ObservableProperty]
        private bool _plotIsDestination;
        /// <summary>
        /// Written only in trip mode, that is, when PlotIsDestination is false.
        /// </summary>
        [ObservableProperty]
        private string? _remainingTripIntervalDistance;
        [ObservableProperty]
        private bool _showNextTripInterval;
        [ObservableProperty]
        private bool _showTripTrackingToggleButton;
        [ObservableProperty]
        private string _targetDestination;
        /// <summary>
        /// The marker fields are created on first use and then updated in place, so each marker is
        /// added to OnScreenGeometries once.
        /// </summary>
        private ScreenGeometry<Point2D>? _fieldEntry;
        private ScreenGeometry<Point2D>? _fieldExit;
        /// <summary>
        /// True only while OnIsTripTrackingEnabledChanged writes to the observer, so a
        /// TripTrackingChanged event raised during that write is not mirrored back.
        /// </summary>
        private bool _fromToggle;
        private ScreenGeometry<Point2D>? _navigationWaypoint;
        /// <summary>
        /// Restarted on each position event; before the restart it measures the gap since the last
        /// event, after it the time spent handling this one.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _timer = new();
        private ScreenGeometry<Point2D>? _tripPoint;
        /// <summary>
        /// Once the toggle turns tracking off, this stays true, and Dispose then turns tracking
        /// back on at the observer.
        /// </summary>
        private bool _userDisabledTripTracking;

        public QuadFieldViewModel(
            IGnssPlugin plugin,
            DrivenTrack drivenTrack,
            IFieldViewGeometryManager geometryManager,
            IMapProjectManager mapProjectManager,
            IIdentifierContext identifierContext,
            INavigator navigator,
            IAsyncDispatcher dispatcher,
            ILoggerFactory loggerFactory)
            : base(plugin, drivenTrack, mapProjectManager, identifierContext, dispatcher, loggerFactory)
        {
            _gnssAttachment = plugin;
            // Throws when either the manager or its MapAccess is null.
            _storageAccess = mapProjectManager?.MapAccess ?? throw new ArgumentNullException(nameof(mapProjectManager));
            _geometryManager = geometryManager ?? throw new ArgumentNullException(nameof(geometryManager));
            _navigator = navigator ?? throw new ArgumentNullException(nameof(navigator));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

            ShowCornerLabels = false;
            // Plot mode unless distance tripping is enabled: a missing tripper gives null != true,
            // which is true, so plot mode is the default.
            PlotIsDestination = DistanceTripper?.IsDistanceTripEnabled != true;

            navigator.CurrentCollectorPieceChanged += OnNavigatorCurrentCollectorPieceChanged;
            _geometryManager.CollectionChanged += WhenFieldGeometryChanges;
            // Seeds the view with the geometries already present; changes after this point arrive
            // through WhenFieldGeometryChanges.
            OnScreenGeometries.AddRange(_geometryManager.Geometry);

            if (FieldObserver != null)
            {
                FieldObserver.TripTrackingChanged += OnTripTrackingChanged;
                if (plugin is IGnssAttachment gnssAttachment)
                {
                    // The toggle is offered when the attachment has an additional trip action or
                    // tracking is already on.
                    ShowTripTrackingToggleButton = gnssAttachment.AdditionalTripAction != AdditionalTripAction.None || FieldObserver.TripTrackingEnabled;
                    gnssAttachment.AttachedParent.CollectionEnabledChanged += OnCollectionEnableChanged;
                }
                else
                {
                    ShowTripTrackingToggleButton = false;
                }

                // Writes the backing field so the constructor does not push the same value back to
                // the observer.
                _isTripTrackingEnabled = FieldObserver.TripTrackingEnabled;

                FieldObserver.Trip += WhenGpsTrips;
                FieldObserver.FieldEntered += WhenFieldEntered;
                FieldObserver.FieldExited += WhenFieldExited;
                FieldObserver.LastTripPointChanged += WhenLastTripChanges;

                // Restores markers for a trip point and a field entry that the observer already
                // holds.
                if (FieldObserver.LastTripPoint != null)
                {
                    UpdateTripPoint(FieldObserver.LastTripPoint);
                }

                if (FieldObserver.FieldEntry != null)
                {
                    UpdateEntryPoint(FieldObserver.FieldEntry);
                }
            }

            if (_gnssAttachment != null)
            {
                // Copies the plugin's buttons at construction; when there is no plugin, Buttons
                // stays null.
                Buttons = new ObservableCollection<QuadFieldViewButtonViewModel>(_gnssAttachment.QuadFieldViewButtons);
            }

            // Shows or hides the trip-bounds polygon for the current state; without a FieldCreator
            // it is only hidden here, and UpdatePosition redraws it on later positions.
            InvalidateAdjustedFieldGeometry();
        }

        public ObservableCollection<QuadFieldViewButtonViewModel> Buttons
        {
            get;
        }

        public IDistanceTripper? DistanceTripper
        {
            // Null when there is no plugin or the plugin is not an IGnssAttachment.
            get { return (_gnssAttachment as IGnssAttachment)?.DistanceTripper; }
        }

        /// <summary>
        /// Gets the field observer associated with this quad field view model.
        /// </summary>
        public IFieldObserver? FieldObserver
        {
            get { return (_gnssAttachment as IGnssAttachment)?.FieldObserver; }
        }

        
        public string NavigationUnits
        {
            get
            {
                // Any display unit other than SI shows feet.
                return DevicePropertyFormatter.DisplayUnits != Devices.DeviceProperties.Units.Si ? Unit.Feet.ToShortString() : Unit.Meter.ToShortString();
            }
        }

        public IScreenChangeMessage CreateScreenMessage()
        {
            return new QuadFieldMessage();
        }

        public override async Task OnAppeared(QuadFieldMessage message)
        {
            await base.OnAppeared(message);

            if (FieldObserver?.FieldCreator != null)
            {
                this.FieldCreator = FieldObserver.FieldCreator;
            }
            else
            {
                // We have to calculate these ourselves
                var ctx = _storageAccess.MapContext;
                // Builds the field layout from the cached AB lines, the map size, the plot
                // dimensions and the plugin's stacked plot info.
                var abLines = await _storageAccess.CachedStorage.TryGetABLines();
                var mapSize = ctx.MapSize;
                var dim = await _storageAccess.CachedStorage.GetPlotDimensions();
                this.FieldCreator = new FieldCreator(mapSize, dim, _gnssAttachment.GetStackedPlotInfo(), abLines);
            }

            if (_gnssAttachment != null)
            {
                // Position updates start only once the view has appeared;
                // OnCollectionEnableChanged may re-attach this same handler later.
                _gnssAttachment.GnssModule.GnssPositionReceived += WhenPositionReceived;
            }

            // Fills the target from the current collector piece straight away instead of waiting
            // for the next change event.
            if (_navigator.CurrentCollectorPiece != null)
            {
                await this.UpdateTargetPlots(_navigator.CurrentCollectorPiece.Collectors.ToArray());
            }
        }

        private static string ToDisplayDistance(GeoDistance dist)
        {
            // Rounds to two decimals with no unit suffix; for example, 12.345 m gives "12.35"
            // under SI units.
            return DevicePropertyFormatter.DisplayUnits != Devices.DeviceProperties.Units.Si ? dist.Feet.ToString("0.00") : dist.Meters.ToString("0.00");
        }

        [RelayCommand]
        public async Task ChangeDestinationType()
        {
            // Flips between plot and trip mode and then recomputes the target text for the same
            // collectors.
            this.PlotIsDestination = !PlotIsDestination;

            if (_navigator.CurrentCollectorPiece != null)
            {
                await this.UpdateTargetPlots(_navigator.CurrentCollectorPiece.Collectors.ToArray());
            }
        }

        public void SetNavigationDistance(GeoDistance dist)
        {
            NavigationDistance = ToDisplayDistance(dist);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _geometryManager.CollectionChanged -= WhenFieldGeometryChanges;
            this.IsActive = false;

            if (_gnssAttachment != null)
            {
                _gnssAttachment.GnssModule.GnssPositionReceived -= WhenPositionReceived;
            }

            if (FieldObserver != null)
            {
                // Turns tracking back on when this view's toggle switched it off.
                if (_userDisabledTripTracking)
                {
                    FieldObserver.TripTrackingEnabled = true;
                }

                FieldObserver.Trip -= WhenGpsTrips;
                FieldObserver.FieldEntered -= WhenFieldEntered;
                FieldObserver.FieldExited -= WhenFieldExited;
                FieldObserver.LastTripPointChanged -= WhenLastTripChanges;
                FieldObserver.TripTrackingChanged -= OnTripTrackingChanged;

                if (_gnssAttachment is IGnssAttachment gnssAttachment)
                {
                    gnssAttachment.AttachedParent.CollectionEnabledChanged -= OnCollectionEnableChanged;
                }
            }

            _navigator.CurrentCollectorPieceChanged -= OnNavigatorCurrentCollectorPieceChanged;
        }

        private void InvalidateAdjustedFieldGeometry()
        {
            // The polygon is shown only when tracking is on and a FieldCreator exists; otherwise
            // it and the trip point get opacity 0.
            if (FieldObserver?.TripTrackingEnabled == true && FieldCreator != null)
            {
                if (_adjustedfield == null)
                {
                    // The first creation and later updates both use the first region's TripBounds.
                    // First() throws if there are no regions, and the
                    // caller catches nothing here.
                    _adjustedfield = FieldCreator.Regions.First().TripBounds.ToScreenGeometry();
                    _adjustedfield.Fill = Brushes.AliceBlue;
                    _adjustedfield.StrokeThickness = 2;
                    _adjustedfield.Stroke = Brushes.Blue;
                    _adjustedfield.ZIndex = -2;

                    // Only the collection add goes through the dispatcher; the styling above runs
                    // on the calling thread.
                    _ = _dispatcher.BeginInvoke(() => OnScreenGeometries.Add(_adjustedfield));
                }
                else
                {
                    _adjustedfield.Geometry = FieldCreator.Regions.First().TripBounds;
                }

                // The trip point is shown and hidden together with the polygon.
                _adjustedfield.Opacity = 0.8;
                if (_tripPoint != null)
                {
                    _tripPoint.Opacity = 1;
                }
            }
            else
            {
                if (_adjustedfield != null)
                {
                    _adjustedfield.Opacity = 0;
                }

                if (_tripPoint != null)
                {
                    _tripPoint.Opacity = 0;
                }
            }
        }

        private void OnCollectionEnableChanged(object? sender, Devices.CollectionEnabledChangedArgs e)
        {
            // Acts only when collection becomes enabled. It detaches from that sender, so it runs
            // once for that collector, and removes the position handler before adding it so the
            // handler is attached no more than once.
            if (e.NewValue)
            {
                if (sender is Devices.IPlotCollector c)
                {
                    c.CollectionEnabledChanged -= OnCollectionEnableChanged;
                }

                _gnssAttachment!.GnssModule.GnssPositionReceived -= WhenPositionReceived;
                _gnssAttachment!.GnssModule.GnssPositionReceived += WhenPositionReceived;
            }
        }

        partial void OnIsTripTrackingEnabledChanged(bool value)
        {
            if (!value)
            {
                // Never reset to false, so a later re-enable still leaves Dispose to force
                // tracking on.
                _userDisabledTripTracking = true;
            }

            _fromToggle = true;
            FieldObserver!.TripTrackingEnabled = value;
            _fromToggle = false;
        }

        /// <summary>
        /// When the plot collector piece has changed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="args">Event arguments.</param>
        private async void OnNavigatorCurrentCollectorPieceChanged(object? sender, CurrentCollectorPieceChangedEventArgs args)
        {
            // The target update runs through the event args' HandleAsync and uses the new piece's
            // collectors.
            await args.HandleAsync(async () =>
            {
                await UpdateTargetPlots([.. args.Current!.Collectors]);
            });
        }

        private void OnTripTrackingChanged(object? sender, EventArgs e)
        {
            // Ignores changes made by this view's toggle. Other changes are copied into the
            // backing field and announced by hand, which avoids calling
            // OnIsTripTrackingEnabledChanged.
            if (!_fromToggle)
            {
                _isTripTrackingEnabled = FieldObserver!.TripTrackingEnabled;
                OnPropertyChanged(nameof(IsTripTrackingEnabled));

                if (!IsTripTrackingEnabled)
                {
                    // Once tracking is turned off elsewhere, the toggle is hidden; this handler
                    // never shows it again.
                    ShowTripTrackingToggleButton = false;
                }
            }
        }

        private void UpdateEntryPoint(GnssPosition? position)
        {
            // A null position before any marker exists does nothing; after the marker exists, null
            // hides it with opacity 0.
            if (_fieldEntry == null)
            {
                if (position == null)
                {
                    return;
                }

                var fieldEntryGeometry = position.ToScreenGeometry();
                fieldEntryGeometry.Fill = Brushes.LightGreen;
                fieldEntryGeometry.Stroke = Brushes.DarkGreen;
                fieldEntryGeometry.ZIndex = 1;
                fieldEntryGeometry.Opacity = 0.8;
                fieldEntryGeometry.GeometryDisplayType = GeometryDisplayType.Waypoint;

                _ = _dispatcher.BeginInvoke(() => OnScreenGeometries.Add(fieldEntryGeometry));
                _fieldEntry = fieldEntryGeometry;
            }
            else
            {
                _fieldEntry.Geometry = position;
                _fieldEntry.Opacity = position != null ? 1 : 0;
            }
        }

        private void UpdateNavigationInfo(GnssPosition? position)
        {
            lock (_navInfoLock)
            {
                try
                {
                    if (position == null)
                    {
                        NavigationEnabled = false;
                        return;
                    }

                    var collectorPos = _navigator?.CurrentCollectorPiece?.Collectors;
                    // A null offset result returns early and leaves NavigationEnabled as it was.
                    var offsetPos = _gnssAttachment.Manager.ApplyOffset(position, observer: 1);
                    if (offsetPos == null)
                    {
                        return;
                    }

                    if (collectorPos != null)
                    {
                        if (!NavigationEnabled)
                        {
                            NavigationEnabled = true;
                        }

                        // Uses the first collector's BottomLeft and the last collector's TopRight;
                        // an empty Collectors array makes [0] throw, which the catch turns into
                        // disabled navigation.
                        var collectorStartPos = FieldCreator[collectorPos[0]]?.BottomLeft;
                        var collectorEndPos = FieldCreator[collectorPos[^1]]?.TopRight;

                        if (collectorStartPos is null || collectorEndPos is null)
                        {
                            return;
                        }

                        var fromStartDist = GeoMath.GetDistance(offsetPos!, collectorStartPos);
                        var fromEndDist = GeoMath.GetDistance(offsetPos!, collectorEndPos);

                        GeoDistance dist;
                        Point2D vertex;
                        // The nearer corner wins, and a tie goes to the end corner; for example, 5
                        // m against 5 m picks collectorEndPos.
                        if (fromStartDist < fromEndDist)
                        {
                            vertex = collectorStartPos;
                            dist = fromStartDist;
                        }
                        else
                        {
                            vertex = collectorEndPos;
                            dist = fromEndDist;
                        }

                        if (_navigationWaypoint == null)
                        {
                            _navigationWaypoint = new ScreenGeometry<Point2D>(vertex)
                            {
                                GeometryDisplayType = GeometryDisplayType.Waypoint,
                                Stroke = Brushes.DarkGreen,
                                Fill = MaterialBrush.TranslucentWhite,
                                StrokeThickness = 2,
                                ZIndex = 10
                            };
                            // Like the other geometries, this one is added through the dispatcher
                            // rather than on the calling thread.
                            var waypoint = _navigationWaypoint;
                            _ = _dispatcher.BeginInvoke(() => OnScreenGeometries.Add(waypoint));
                        }
                        else
                        {
                            _navigationWaypoint.Geometry = vertex;
                        }

                        // % 360 maps 360 to 0; a negative bearing would stay negative, because C#
                        // % keeps the dividend's sign.
                        var navigationBearing = GeoMath.GetBearing(offsetPos, vertex) % 360;
                        if (PlotIsDestination)
                        {
                            this.SetNavigationDistance(dist);
                        }
                        else
                        {
                            SetNavigationDistance(FieldObserver!.DistanceToTrip);
                            // TripIntervalDistance is treated as meters; for example, 2.5 gives
                            // "2.50 m" under SI units or "8.20 ft" otherwise.
                            this.RemainingTripIntervalDistance = ToDisplayDistance(new GeoDistance() { Meters = DistanceTripper!.TripIntervalDistance }) + " " + NavigationUnits;
                            // The next interval is shown only once the tripper has a start
                            // position.
                            this.ShowNextTripInterval = DistanceTripper.StartPosition != null;
                        }
                        this.BearingDegrees = navigationBearing.ToString("0.0");
                    }
                    else
                    {
                        NavigationEnabled = false;
                    }
                }
                catch (Exception e)
                {
                    // Any failure is logged and navigation is switched off; the lock is still
                    // released because the catch is inside it.
                    Logger.LogWarning(e, "Error occurred while updating navigation information");
                    NavigationEnabled = false;
                }
            }
        }

        private void UpdatePosition(GnssPosition? location)
        {
            // The position is used only for the null check; each non-null fix redraws the
            // trip-bounds polygon.
            if (location == null)
            {
                return;
            }

            InvalidateAdjustedFieldGeometry();
        }

        private async Task UpdateTargetPlots(PlotPosition[] plots)
        {
            // Set before the await, so NavigationPlots changes even if the text lookup fails.
            this.NavigationPlots = plots;

            var first = plots.FirstOrDefault();
            // Cases are checked in order. Plot mode uses the spatial provider's text for the first
            // plot's Range and Row, or the storage converter when there is no provider. Trip mode
            // uses the "next alley" resource, and plot mode with no plots gives an empty string.
            this.TargetDestination = this.PlotIsDestination switch
            {
                true when SpatialProvider != null && first != null => await SpatialProvider.GetPlotText(new PlotKey(first.Range, first.Row)),
                true when first != null => _storageAccess.PlotDisplayConverter.CalculateDisplayStringPosition(first),
                false => Resources.next_alley,
                _ => string.Empty,
            };
        }

        private void UpdateTripPoint(GnssPosition location)
        {
            // The first call creates the marker from location, which the callers check for null;
            // later calls move it and show it at opacity 1.
            if (_tripPoint == null)
            {
                var lastTripPointGeometry = location.ToScreenGeometry();
                lastTripPointGeometry.Fill = Brushes.DeepSkyBlue;
                lastTripPointGeometry.Stroke = Brushes.DarkBlue;
                lastTripPointGeometry.GeometryDisplayType = GeometryDisplayType.Waypoint;
                lastTripPointGeometry.ZIndex = 2;

                _ = _dispatcher.BeginInvoke(() => OnScreenGeometries.Add(lastTripPointGeometry));
                _tripPoint = lastTripPointGeometry;
            }
            else
            {
                if (location != null)
                {
                    _tripPoint.Geometry = location;
                    _tripPoint.Opacity = 1;
                }
            }
        }

        private void WhenFieldCreatorChanges(object? sender, EventArgs e)
        {
           // Announces FieldCreator for bindings, then re-evaluates the trip-bounds polygon
           // against it.
           this.OnPropertyChanged(nameof(FieldCreator));

            InvalidateAdjustedFieldGeometry();
        }

        private void WhenFieldEntered(object? sender, FieldLocationEventArgs e)
        {
            var position = e.Location;
            UpdateEntryPoint(position);
        }

        private void WhenFieldExited(object? sender, FieldLocationEventArgs e)
        {
            // Unlike the entry marker, the exit marker does not check for null and does not change
            // opacity on updates.
            if (_fieldExit == null)
            {
                var fieldExitGeometry = e.Location.ToScreenGeometry();
                fieldExitGeometry.Fill = Brushes.Pink;
                fieldExitGeometry.Stroke = Brushes.DarkRed;
                fieldExitGeometry.ZIndex = 1;
                fieldExitGeometry.Opacity = 0.8;
                fieldExitGeometry.GeometryDisplayType = GeometryDisplayType.Waypoint;

                _ = _dispatcher.BeginInvoke(() => OnScreenGeometries.Add(fieldExitGeometry));
                _fieldExit = fieldExitGeometry;
            }
            else
            {
                _fieldExit.Geometry = e.Location;
            }
        }

        private void WhenFieldGeometryChanges(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            Logger.LogDebug("Field geometry changed. Action {Action} - Current count: {Count}", e.Action, _geometryManager.Geometry.Count);
            // Additions are applied before removals, so a Replace adds the new item and then
            // removes the old one; a Reset has neither list and changes nothing.
            _ = _dispatcher.BeginInvoke(() =>
            {
                if (e.NewItems != null)
                {
                    foreach (IScreenGeometry item in e.NewItems)
                    {
                        OnScreenGeometries.Add(item);
                    }
                }

                if (e.OldItems != null)
                {
                    foreach (IScreenGeometry item in e.OldItems)
                    {
                        OnScreenGeometries.Remove(item);
                    }
                }
            });
        }

        private void WhenGpsTrips(object? sender, FieldLocationEventArgs e)
        {
            // A null trip location is ignored; hiding the marker is left to WhenLastTripChanges.
            if (e.Location == null)
            {
                return;
            }

            UpdateTripPoint(e.Location);
        }

        private void WhenLastTripChanges(object? sender, GnssPosition? e)
        {
            // Only a cleared last trip point is handled here; new points arrive through the Trip
            // event.
            if (e == null && _tripPoint != null)
            {
                _tripPoint.Opacity = 0;
            }
        }

        private void WhenPositionReceived(object? sender, GnssPositionReceivedEventArgs e)
        {
            if (_timer.IsRunning)
            {
                // The expected gap is one update period; at 10 Hz the limit is about 0.1 s. The
                // added 0.001 keeps the divisor non-zero, giving a 1000 s limit at rate 0.
                if (_timer.Elapsed.TotalSeconds > 1.0 / (_gnssAttachment!.Manager.AverageUpdateRate + 0.001))
                {
                    Logger.LogWarning("Took {Elapsed} ms between position receives on quad field view model", _timer.ElapsedMilliseconds);
                }
            }

            _timer.Restart();

            UpdatePosition(e.Position);

            UpdateNavigationInfo(e.Position);

            // Handling that takes more than 40 ms, counted from the restart above, is logged.
            if (_timer.ElapsedMilliseconds > 40)
            {
                Logger.LogWarning("Took {Elapsed} ms to update quad field view UI when position received", _timer.ElapsedMilliseconds);
            }
        }
    }
}
