/*
 * Base view model that turns incoming GNSS positions into map geometries for a field: a position
 * triangle, an implement bar with a white inset, a dashed offset line, corner distance labels and
 * the driven tracks. When the view model is active, each received position with a value is stored
 * in LastPosition and UpdateGeometry is queued on a worker task. That task and
 * ResetOnScreenGeometry both take _geometriesLock, so an update and a rebuild never run at once.
 * Setting FieldCreator, directly or through InitializeField, copies the field settings from it and
 * starts a full reset. Dispose unsubscribes both event handlers and disposes the driven track.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reactive.Disposables;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.Views;
using SELVEREN.Common.Units;
using SELVEREN.Common.Core.Units;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using GARRINIX.Units;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin.ViewModels;

public abstract partial class SpatialFieldViewModelBase<T> : ScreenViewModel<T>, IAccuracySpeedDetail
    where T : class, IScreenChangeMessage
{
    private readonly List<ScreenGeometry<Point2D>> _lastOffsetPositions = [];
    /// <summary>
    /// Disposed in Dispose, so this view model ends the track's lifetime.
    /// </summary>
    private readonly DrivenTrack _drivenTrack;
    private readonly IMapProjectManager _mapProjectManager;
    private readonly IIdentifierContext _idContext;
    /// <summary>
    /// Single-slot lock shared by background UpdateGeometry calls and ResetOnScreenGeometry.
    /// SemaphoreSlim is not reentrant, so the reset calls UpdateGeometry(false) rather than taking
    /// the lock a second time, which would deadlock.
    /// </summary>
    private readonly SemaphoreSlim _geometriesLock = new(initialCount: 1, maxCount: 1);
    private readonly IAsyncDispatcher _dispatcher;
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Set by InitializeField or copied from FieldCreator, and cleared when FieldCreator becomes
    /// null.
    /// </summary>
    private FieldABLine[]? _abLines;
    [ObservableProperty]
    private string? _accuracyDetail;
    [ObservableProperty]
    private System.Windows.Media.Brush? _accuracyDetailBrush;

    [ObservableProperty]
    private string? _accuracyDetailCaption;

    /// <summary>
    /// Corner label geometries stay null until AddFieldCornerLabels runs. A null _bottomLeftLabel
    /// is the signal that the labels still have to be built.
    /// </summary>
    private ScreenGeometry<Point2D>? _bottomLeftLabel;
    private ScreenGeometry<Point2D>? _bottomRightLabel;
    /// <summary>
    /// The implement bar and its inset are created together on the first offset update, so the
    /// inset is non-null whenever the bar is.
    /// </summary>
    private ScreenGeometry<Polyline2D>? _currentImplement;
    private ScreenGeometry<Polyline2D>? _currentImplementInset;
    private ScreenGeometry<Polyline2D>? _currentOffsetline;
    /// <summary>
    /// A reset sets this to null, so the next update creates the triangle again and adds it back to
    /// OnScreenGeometries.
    /// </summary>
    private ScreenGeometry<Point2D>? _currentPosition;

    [ObservableProperty]
    private FieldCreator? _fieldCreator;

    /// <summary>
    /// True while UpdateGeometry is working on the geometries and false again when it returns.
    /// </summary>
    [ObservableProperty]
    private bool _geometryTransactionInProgress;
    /// <summary>
    /// Written by InvalidateOffsetGeometry and read through LastOffsetPosition.
    /// </summary>
    private GnssPosition? _lastOffsetPosition;

    private MapSize? _mapSize;

    private PlotDimension _plotDimension;

    [ObservableProperty]
    private ISpatialProvider? _spatialProvider;
    [ObservableProperty]
    private string? _speedDetail;
    [ObservableProperty]
    private System.Windows.Media.Brush? _speedDetailBrush;

    [ObservableProperty]
    private string? _speedDetailCaption;

    private ScreenGeometry<Point2D>? _topLeftLabel;

    private ScreenGeometry<Point2D>? _topRightLabel;
    [ObservableProperty]
    private List<IScreenGeometry>? _trackedGeometry;

    protected SpatialFieldViewModelBase(IGnssPlugin plugin, DrivenTrack drivenTrack, IMapProjectManager mapProjectManager, IIdentifierContext identifierContext, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _drivenTrack = drivenTrack ?? throw new ArgumentNullException(nameof(drivenTrack));
        _mapProjectManager = mapProjectManager ?? throw new ArgumentNullException(nameof(mapProjectManager));
        _idContext = identifierContext ?? throw new ArgumentNullException(nameof(identifierContext));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        GnssDevice = plugin;
        IsActive = true;
        ShowOffsetPosition = true;
        GnssDevice.GnssModule.GnssPositionReceived += WhenPositionChanges;
        _drivenTrack.PreviousDrivenTracks.CollectionChanged += PreviousDrivenTracksOnCollectionChanged;
    }

    /// <summary>
    /// Null until the first update with a position, when PropertyChanged is raised for it.
    /// </summary>
    public IScreenGeometry CurrentPosition => _currentPosition;

    public bool IsActive { get; set; }

    /// <summary>
    /// Until an offset geometry has been computed, the offset is applied to the current position on
    /// demand.
    /// </summary>
    public GnssPosition LastOffsetPosition => _lastOffsetPosition ?? GnssDevice.Manager.ApplyOffset(GetCurrentPosition());

    public GnssPosition? LastPosition { get; private set; }

    public ObservableCollection<IScreenGeometry> OnScreenGeometries { get; } = [];

    public bool ShowCornerLabels { get; set; }

    public bool ShowOffsetPosition { get; set; }

    public SpatialFieldCalculator? SpatialFieldCalculator { get; set; }
    public System.Windows.Media.Brush? AccuracyDetailBorderBrush { get; set; }

    public IGnssPlugin GnssDevice { get; }

    /// <summary>
    /// FieldCreator is only built when there is at least one AB line and a map size; otherwise it
    /// keeps its earlier value. Assigning it runs OnFieldCreatorChanged, which copies the same
    /// values back from the creator and resets the geometry.
    /// </summary>
    public void InitializeField(FieldABLine[] abLines, PlotDimension plotDimension, MapSize mapSize)
    {
        _abLines = abLines;
        _plotDimension = plotDimension;
        _mapSize = mapSize;

        if (_abLines is { Length: > 0 } && _mapSize != null)
        {
            FieldCreator = new FieldCreator(_mapSize, _plotDimension, GnssDevice.GetStackedPlotInfo(), _abLines);
        }
    }

    /// <summary>
    /// Returns an empty string when either point is null. Above one mile or kilometre the distance
    /// is shown in that unit with up to two decimals; below it is shown in feet or metres. Example,
    /// metric: 1500 m gives 1.5 km; 40.256 m while stationary gives 40.26 m, and while moving gives
    /// 40.
    /// </summary>
    public static string GetDisplayDistance(Point2D currentPosition, Point2D destination)
    {
        if (currentPosition == null || destination == null)
        {
            return "";
        }

        // Only a GnssPosition carries a speed, so a plain Point2D is always formatted as if it
        // were standing still.
        bool showAdditionalDecimal = currentPosition is GnssPosition { Speed.MilesPerHour: > 1.1 };
        var distance = GeoMath.GetDistance(currentPosition, destination);
        if (DevicePropertyFormatter.DisplayUnits != Units.Metric)
        {
            if (distance.Miles > 1)
            {
                return $"{distance.Miles:0.##} {Unit.Mile.ToShortString()}";
            }

            if (showAdditionalDecimal)
            {
                return $"{distance.Feet:N0} {Unit.Feet.ToShortString()}";
            }

            return $"{distance.Feet:0.#} {Unit.Feet.ToShortString()}";
        }

        if (distance.Kilometers > 1)
        {
            return $"{distance.Kilometers:0.##} {Unit.Kilometer.ToShortString()}";
        }

        if (showAdditionalDecimal)
        {
            return $"{distance.Meters:N0} {Unit.Meter.ToShortString()}";
        }

        return $"{distance.Meters:0.##} {Unit.Meter.ToShortString()}";
    }

    /// <summary>
    /// The spatial provider is only replaced and loaded when the map is already loaded; otherwise
    /// the previous provider stays.
    /// </summary>
    public override async Task OnAppeared(T message)
    {
        await base.OnAppeared(message);
        if (_mapProjectManager.MapAccess.IsLoaded)
        {
            SpatialProvider = new FieldViewSpatialProvider(_idContext, _mapProjectManager.MapAccess, _loggerFactory);
            await SpatialProvider.Load();
        }
    }

    /// <summary>
    /// Labels mark the four corners of the first region as label-only black geometries. Their text
    /// is filled in before they are added to the screen collection.
    /// </summary>
    private void AddFieldCornerLabels()
    {
        if (FieldCreator == null)
        {
            return;
        }

        _bottomLeftLabel = FieldCreator.Regions[0].BottomLeft.ToScreenGeometry();
        _bottomRightLabel = FieldCreator.Regions[0].BottomRight.ToScreenGeometry();
        _topLeftLabel = FieldCreator.Regions[0].TopLeft.ToScreenGeometry();
        _topRightLabel = FieldCreator.Regions[0].TopRight.ToScreenGeometry();

        var collection = new List<ScreenGeometry<Point2D>>
        {
            _bottomLeftLabel,
            _bottomRightLabel,
            _topRightLabel,
            _topLeftLabel
        };

        UpdateLabelText(GnssDevice.GnssModule.Position);

        OnScreenGeometries.AddRange(collection.Do(label =>
        {
            label.GeometryDisplayType = GeometryDisplayType.LabelOnly;
            label.Fill = System.Windows.Media.Brushes.Black;
        }));
    }

    /// <summary>
    /// The handlers are removed and the track is disposed whatever the value of disposing.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        GnssDevice.GnssModule.GnssPositionReceived -= WhenPositionChanges;
        _drivenTrack.PreviousDrivenTracks.CollectionChanged -= PreviousDrivenTracksOnCollectionChanged;
        _drivenTrack.Dispose();
    }

    /// <summary>
    /// Below 0.5 mph the reported heading is replaced by the module's threshold heading in a copy
    /// of the position. Example: at 0.3 mph the copy gets TrueHeading = ThresholdHeading; at 2 mph,
    /// or with no speed, LastPosition is returned as is, and null stays null.
    /// </summary>
    protected GnssPosition? GetCurrentPosition()
    {
        var position = LastPosition;
        if (position?.Speed is null || position.Speed.Value.MilesPerHour >= 0.5)
        {
            return LastPosition;
        }

        return new GnssPosition(LastPosition)
        {
            TrueHeading = GnssDevice.GnssModule.ThresholdHeading
        };
    }

    /// <summary>
    /// Hook for derived classes; runs last in ResetOnScreenGeometry, after the geometry has been
    /// rebuilt.
    /// </summary>
    protected virtual void OnResetGeometry()
    {
    }

    /// <summary>
    /// Rebuilds the screen under the geometry lock: it clears the collection, re-adds the labels,
    /// resets the driven track and adds it back, then redraws the current position.
    /// </summary>
    protected async Task ResetOnScreenGeometry()
    {
        using var @lock = await _geometriesLock.WaitAsyncAsDisposable();
        // Nulling these references makes UpdateGeometry and InvalidateOffsetGeometry create and
        // add new geometries instead of changing ones that are no longer shown.
        TrackedGeometry = null;
        _currentPosition = null;
        _currentImplement = null;
        _currentImplementInset = null;
        _currentOffsetline = null;
        OnScreenGeometries.Clear();
        if (ShowCornerLabels)
        {
            AddFieldCornerLabels();
        }

        await _drivenTrack.Reset();
        OnScreenGeometries.Add(_drivenTrack.CurrentDrivenTrack);
        // false because this method already holds _geometriesLock.
        UpdateGeometry(false);
        OnResetGeometry();
    }

    /// <summary>
    /// Does nothing until a position exists. With getLock the lock is taken by blocking, which is
    /// acceptable because this path runs on a worker task.
    /// </summary>
    private void UpdateGeometry(bool getLock)
    {
        var currentPosition = GetCurrentPosition();
        if (currentPosition is null)
        {
            return;
        }

        GeometryTransactionInProgress = true;

        using (getLock ? _geometriesLock.WaitAsDisposable() : Disposable.Empty)
        {
            this.UpdateSpeedAccuracyDetail(GnssDevice.GnssModule);
            if (ShowOffsetPosition)
            {
                InvalidateOffsetGeometry(currentPosition);
            }

            // Labels are built lazily the first time they are enabled; after that only their text
            // is refreshed, using the offset position.
            if (_bottomLeftLabel == null && ShowCornerLabels)
            {
                AddFieldCornerLabels();
            }
            else
            {
                var position = GnssDevice.Manager.ApplyOffset(currentPosition, LastPosition);
                if (position != null)
                {
                    UpdateLabelText(position);
                }
            }

            // On the first update, or after a reset, the triangle is created, becomes the only
            // tracked geometry and is added on the dispatcher with a blocking Invoke.
            if (_currentPosition == null)
            {
                _currentPosition = currentPosition.ToScreenGeometry();
                TrackedGeometry =
                [
                    _currentPosition
                ];


                _currentPosition.Fill = AccuracyDetailBrush;
                _currentPosition.Stroke = AccuracyDetailBorderBrush;
                _currentPosition.StrokeThickness = 1;
                _currentPosition.GeometryDisplayType = GeometryDisplayType.Triangle;
                _currentPosition.ZIndex = 10;

                _dispatcher.Invoke(() => { OnScreenGeometries.Add(_currentPosition); });
                OnPropertyChanged(nameof(CurrentPosition));
            }
            else if (LastPosition != null)
            {
                _currentPosition.Geometry = currentPosition;
                _currentPosition.Fill = AccuracyDetailBrush;
                _currentPosition.Stroke = AccuracyDetailBorderBrush;
            }

            // Stored as the heading-adjusted position, so the next call to ApplyOffset gets it as
            // the previous position.
            LastPosition = currentPosition;
        }
        GeometryTransactionInProgress = false;
    }

    /// <summary>
    /// Positions are ignored while inactive or when they are null. The copy is made first so that
    /// GetCurrentPosition works on a snapshot of the event data.
    /// </summary>
    protected virtual void WhenPositionChanges(object sender, GnssPositionReceivedEventArgs e)
    {
        if (!IsActive)
        {
            return;
        }

        if (e.Position is null)
        {
            return;
        }

        LastPosition = new GnssPosition(e.Position);
        LastPosition = GetCurrentPosition();

        // Runs without being awaited; SafeFireAndForget handles any exception from the update
        // task.
        Task.Run(() => { UpdateGeometry(getLock: true); }).SafeFireAndForget();
    }

    /// <summary>
    /// Dashed line from the antenna position to the offset corner and on to the row centre point.
    /// It is added once with BeginInvoke, and later calls only replace its geometry.
    /// </summary>
    private void InvalidateOffsetDashedLine(Point2D position, Point2D cornerPoint, Point2D centerPoint)
    {
        if (_currentOffsetline == null)
        {
            _currentOffsetline = new ScreenGeometry<Polyline2D>(new Polyline2D([position, cornerPoint, centerPoint]))
            {
                Stroke = System.Windows.Media.Brushes.Black,
                Fill = System.Windows.Media.Brushes.Transparent,
                StrokeThickness = 1,
                GeometryDisplayType = GeometryDisplayType.DashedLine
            };

            _dispatcher.BeginInvoke(() => { OnScreenGeometries.Add(_currentOffsetline); });
        }
        else
        {
            _currentOffsetline.Geometry = new Polyline2D([position, cornerPoint, centerPoint]);
        }
    }

    private void InvalidateOffsetGeometry(GnssPosition position)
    {
        // Nothing is drawn when both offsets are effectively zero, when there is no field, or when
        // there is no position.
        if (Math.Abs(GnssDevice.Manager.LengthOffset) < float.Epsilon && Math.Abs(GnssDevice.Manager.WidthOffset) < float.Epsilon)
        {
            return;
        }

        if (FieldCreator is null)
        {
            return;
        }

        if (position is null)
        {
            return;
        }

        var trackHeading = GnssDevice.GnssModule.ThresholdHeading;
        // Offset position for observer 1, using the threshold heading as the track heading.
        var fixedAtSingleOffsetPosition = GnssDevice.Manager.ApplyOffset(position, LastPosition, observer: 1, thresholdHeading: GnssDevice.GnssModule.ThresholdHeading, overrideHeading: trackHeading);
        _lastOffsetPosition = fixedAtSingleOffsetPosition;
        // On a one-plot map the offset point is the row point. Otherwise the point moves at right
        // angles to the heading by half the total implement width: 4 observers with plot width 5
        // move it 10 to the right.
        var rowOffsetPoint = FieldCreator.MapSize is { RangesDeep: 1, RowsWide: 1 }
            ? fixedAtSingleOffsetPosition
            : GeoMath.GetDestinationCoordinate(fixedAtSingleOffsetPosition, trackHeading + 90, GnssDevice.TotalObservers * FieldCreator.PlotDimensions.Width / 2);
        // The length offset is applied backwards along the track: heading 270 gives bearing (270 +
        // 180) % 360 = 90.
        var rowOffsetCornerPoint = GnssAttachment.ApplyOffset(rowOffsetPoint, new UnitValue(0, Unit.Feet), GnssDevice.Manager.LengthOffsetProperty.UnitValue, new UnitValue(0, Unit.Feet), (trackHeading + 180) % 360);

        InvalidateOffsetDashedLine(position, rowOffsetCornerPoint, rowOffsetPoint);
        // Without observers the dashed line is still drawn, but there is no implement bar.
        if (FieldCreator is null || GnssDevice.TotalObservers <= 0)
        {
            return;
        }

        var offsetRowEdgeBearing = trackHeading + 90;
        // Far edge of the implement, the full width of TotalObservers × plot width to the right of
        // the offset point.
        var offsetRowEdgeWidthPoint =
            GeoMath.GetDestinationCoordinate(fixedAtSingleOffsetPosition, offsetRowEdgeBearing, GnssDevice.TotalObservers * FieldCreator.PlotDimensions.Width);
        // Track thickness is the screen distance between the near and far edges, so the driven
        // track is drawn as wide on screen as the implement.
        if (SpatialFieldCalculator is not null)
        {
            var centerPoint = SpatialFieldCalculator.GetOnScreenCoordinate(fixedAtSingleOffsetPosition);
            var outPoint = SpatialFieldCalculator.GetOnScreenCoordinate(offsetRowEdgeWidthPoint);
            var distance = Math.Sqrt(Math.Pow(outPoint.X - centerPoint.X, 2) + Math.Pow(outPoint.Y - centerPoint.Y, 2));

            _drivenTrack.SetTrackThickness(distance);
        }

        if (_currentImplement is null)
        {
            _currentImplement = new ScreenGeometry<Polyline2D>(new Polyline2D([fixedAtSingleOffsetPosition, offsetRowEdgeWidthPoint]))
            {
                Stroke = System.Windows.Media.Brushes.Black,
                StrokeThickness = 10
            };

            // The inset is shortened by half a row width at each end, so it sits inside the black
            // bar.
            _currentImplementInset = new ScreenGeometry<Polyline2D>(new Polyline2D([
                GeoMath.GetDestinationCoordinate(fixedAtSingleOffsetPosition, offsetRowEdgeBearing, FieldCreator.PlotDimensions.RowWidth / 2),
                GeoMath.GetDestinationCoordinate(offsetRowEdgeWidthPoint, offsetRowEdgeBearing + 180, FieldCreator.PlotDimensions.RowWidth / 2)
            ]))
            {
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 6,
                ZIndex = 2
            };

            _dispatcher.Invoke(() =>
            {
                OnScreenGeometries.Add(_currentImplement);
                OnScreenGeometries.Add(_currentImplementInset);
            });
        }
        else
        {
            // After a reset the tracked list holds only the triangle, so the bar is added to it
            // once. When TrackedGeometry is null, Contains yields null rather than false, and
            // nothing is added.
            if (TrackedGeometry?.Contains(_currentImplement) == false)
            {
                TrackedGeometry = [.. TrackedGeometry, _currentImplement];
            }

            _currentImplement.Geometry = new Polyline2D([fixedAtSingleOffsetPosition, offsetRowEdgeWidthPoint]);

            _currentImplementInset!.Geometry = new Polyline2D([
                GeoMath.GetDestinationCoordinate(fixedAtSingleOffsetPosition, offsetRowEdgeBearing, FieldCreator.PlotDimensions.RowWidth / 2),
                GeoMath.GetDestinationCoordinate(offsetRowEdgeWidthPoint, offsetRowEdgeBearing + 180, FieldCreator.PlotDimensions.RowWidth / 2)
            ]);
        }
    }

    /// <summary>
    /// Copies changes to the previous driven tracks into OnScreenGeometries. Move is ignored
    /// because it neither adds nor removes items. A Reset carries no old or new items, so it
    /// changes nothing here.
    /// </summary>
    private void PreviousDrivenTracksOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action != NotifyCollectionChangedAction.Move)
        {
            e.OldItems?.OfType<ScreenGeometry<Polyline2D>>().ForEach(oldItem => OnScreenGeometries.Remove(oldItem));
            if (e.NewItems != null)
            {
                OnScreenGeometries.AddRange(e.NewItems.OfType<ScreenGeometry<Polyline2D>>());
            }
        }
    }

    /// <summary>
    /// Generated property-change hook. A null creator clears the map size and AB lines but keeps
    /// the plot dimension and does not reset. A new creator copies its settings and starts a reset
    /// without waiting for it.
    /// </summary>
    partial void OnFieldCreatorChanged(FieldCreator? value)
    {
        if (value is null)
        {
            _mapSize = null;
            _abLines = null;
            return;
        }

        _plotDimension = value.PlotDimensions;
        _mapSize = value.MapSize;
        _abLines = value.FieldABLines;

        ResetOnScreenGeometry().SafeFireAndForget();
    }

    /// <summary>
    /// All four labels are created together, so a non-null bottom-left label means the other three
    /// exist. A null position gives empty label text.
    /// </summary>
    private void UpdateLabelText(Point2D? currentPosition)
    {
        if (_bottomLeftLabel == null || FieldCreator is null)
        {
            return;
        }

        _bottomLeftLabel.LabelAlignment = Alignment.BottomLeft;
        _bottomRightLabel!.LabelAlignment = Alignment.BottomRight;
        _topRightLabel!.LabelAlignment = Alignment.TopRight;
        _topLeftLabel!.LabelAlignment = Alignment.TopLeft;

        _bottomLeftLabel.Label = GetDisplayDistance(currentPosition, FieldCreator.Regions[0].BottomLeft);
        _bottomRightLabel.Label = GetDisplayDistance(currentPosition, FieldCreator.Regions[0].BottomRight);
        _topRightLabel.Label = GetDisplayDistance(currentPosition, FieldCreator.Regions[0].TopRight);
        _topLeftLabel.Label = GetDisplayDistance(currentPosition, FieldCreator.Regions[0].TopLeft);
    }
}
