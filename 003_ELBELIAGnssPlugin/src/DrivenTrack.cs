using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Messaging;
using DotNext.Threading;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Gnss.Plugin.Views;
using DorneBex.Core;
using SELVEREN.Common.Units;
using SELVEREN.Common.Core.Units;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;

using ELBELIA.Gnss.Plugin.ViewModels;

namespace ELBELIA.Gnss.Plugin;

[Injectable(InjectAs.Transient)]
public sealed class DrivenTrack : IDisposable
{
    private readonly IGnssAttachment _gnssAttachment;
    private readonly ILogger<DrivenTrack> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IMapStorageAccess _mapStorageAccess;
    private readonly IAsyncDispatcher _dispatcher;

    private GnssPosition? _lastCapturedPosition;
    private GnssPosition? _lastPosition;
    private readonly SemaphoreSlim _previousTrackLock = new(1, 1);

    public const double MinimumMetersBetweenTrackPoints = 1.0;
    public const GeometryDisplayType TrackDisplayType = GeometryDisplayType.DirectionalLine;
    public const double TrackOpacity = 0.5;

    public static readonly Brush DownTrackBrush = Brushes.DarkRed;
    public static readonly Brush UpTrackBrush = Brushes.OrangeRed;

    public ObservableCollection<ScreenGeometry<Polyline2D>> PreviousDrivenTracks { get; } = new();

    public DrivenTrack(IGnssAttachment gnssAttachment,
        IMapStorageAccess mapStorageAccess,
        IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory)
    {
        _gnssAttachment = gnssAttachment ?? throw new ArgumentNullException(nameof(gnssAttachment));
        _mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = _loggerFactory.CreateLogger<DrivenTrack>();

        CurrentDrivenTrack = CreateScreenGeometry([]);
        // The collection is replaced here, so the instance created by the property initializer is
        // never used.
        PreviousDrivenTracks = [];

        if (_gnssAttachment.AttachedParent is not null)
        {
            // Listen to what the alog does to this object
            _gnssAttachment.AttachedParent.CollectionEnabledChanged += AttachedParentOnCollectionEnabledChanged;
            _gnssAttachment.AttachedParent.CycleCompleted += AttachedParentOnCycleCompleted;
            
            // If collection is already on when this object is built, no enabled event will arrive,
            // so the position handler is attached here.
            if(_gnssAttachment.AttachedParent.CollectionEnabled == true) 
            {
                // It appears that this constructor is being called once per run and we do have this subscribed
                // but as we start and stop the record we need to be subscribed
                ((IGnssPlugin)_gnssAttachment).GnssModule.GnssPositionReceived += OnGnssPositionReceived;
            }
        }

        WeakReferenceMessenger.Default.RegisterSafe<NavigatingBackMessage>(this, HandleNotifications);

    }

    public async Task OnAppeared()
    {
        var storedTracks = await GetStoredTracks();

        // Add whatever is currently stored to the Previous DrivenTracks
        // The currently active driven track is already in the right place
        await _dispatcher.Invoke(() =>
        {
            using (_previousTrackLock.WaitAsDisposable())
            {
                PreviousDrivenTracks.Clear();
                PreviousDrivenTracks.AddRange(storedTracks);
            }
            return Task.CompletedTask;
        });
    }

    public ScreenGeometry<Polyline2D> CurrentDrivenTrack { get; }

    // A repetitive trait is repetitive if:
    // It's overall Repetitive property is marked true
    // It have a LastRepId that is not equal to today's date
    // In the above two cases, a field will be marked "repetitive" on the map marker
    public static async Task<bool> AreAnyRepetitiveTraitsFromYesterday(IMapStorageAccess mapStorageAccess, IEnumerable<Trait> traits)
    {
        // Returns false when no map is loaded, before any trait is looked at.
        if(!mapStorageAccess.IsLoaded) { return false; }

        var repetitiveTraits = traits.Where(trait => trait.Repetitive);
        var currentDate = DateTime.Now.Date.ToString("o", CultureInfo.InvariantCulture);

        //  If repetitive is false for all of the traits in the map, we don't need to measure any traits
        foreach (var trait in repetitiveTraits)
        {
            var setting = GetLastRepIdKey(trait);

            var hasLastRepId = await mapStorageAccess.CachedStorage.HasSetting(setting);
            // Traits that have never stored a rep id are skipped and do not make the result true.
            if (hasLastRepId is false) { continue; }

            //  If we have a setting for this trait and it is not today's date, we have a repetitive trait
            var lastRepId = await mapStorageAccess.CachedStorage.GetSetting(setting, val => val);
            // The stored value is compared as text with today's local date in round-trip format,
            // so any other stored value, including one in a different format, counts as not today.
            if (lastRepId != currentDate)
            {
                return true;
            }
        }

        // Every single repetitive trait is up to date for today's date, we don't have any repetitive traits on this map currently
        return false;
    }

    public static Task DeleteDrivenTracks(IMapStorageAccess mapStorageAccess)
    {
        if (mapStorageAccess.IsLoaded)
        {
            return DeleteDrivenTracks(mapStorageAccess.Storage);
        }

        return Task.CompletedTask;
    }

    /// <remarks>
    /// We do not have any way of knowing what driven tracks are stored in the map settings
    /// So the best we can do is set it to an empty set of tracks.
    /// </remarks>
    public static Task DeleteDrivenTracks(IGeoMapStorage mapStorage)
    {
        // Saving an empty list replaces every stored track, since the stored set cannot be
        // enumerated.
        return mapStorage.SaveDrivenTracks(new List<List<Point2D>>());
    }

    private static string GetLastRepIdKey(Trait trait)
    {
        return trait.Name + "__Spatial__RepId";
    }

    /// <summary>Has a movement of more than 1 meter (approx 3 feet) had occurred?</summary>
    private static bool HasMoved(Point2D previous, Point2D current)
    {
        var meters = previous.DistanceTo(current).Meters;
        return meters > MinimumMetersBetweenTrackPoints;
    }

    public async Task Reset()
    {
        lock (CurrentDrivenTrack.Lock)
        {
            CurrentDrivenTrack.Geometry.Points.Clear();
        }
        CurrentDrivenTrack.RaiseGeometryChanged();

        var storedTracks = await GetStoredTracks();

        // The lock is taken on the dispatcher, around the clear and refill only, so thickness
        // updates and saves do not iterate PreviousDrivenTracks meanwhile, and a thickness update
        // on the UI thread never waits for a reset that waits for the UI thread.
        await _dispatcher.Invoke(() =>
        {
            using (_previousTrackLock.WaitAsDisposable())
            {
                PreviousDrivenTracks.Clear();
                PreviousDrivenTracks.AddRange(storedTracks);
            }
            return Task.CompletedTask;
        });
    }

    public void SetTrackThickness(double thickness)
    {
        // Changes of 0.01 or less are ignored, which avoids redrawing every track for rounding
        // noise.
        if (!(Math.Abs(CurrentDrivenTrack.StrokeThickness - thickness) > 0.01))
        {
            return;
        }

        CurrentDrivenTrack.StrokeThickness = thickness;
        CurrentDrivenTrack.RaiseGeometryChanged();

        // This blocks the caller until a running reload or save has finished with the tracks.
        using (_previousTrackLock.WaitAsDisposable())
        {
            foreach (var track in PreviousDrivenTracks)
            {
                track.StrokeThickness = thickness;
                track.RaiseGeometryChanged();
            }
        }
    }

    public void Dispose()
    {
        WeakReferenceMessenger.Default.Unregister<NavigatingBackMessage>(this);

        ((IGnssPlugin)_gnssAttachment).GnssModule.GnssPositionReceived -= OnGnssPositionReceived;

        if (_gnssAttachment.AttachedParent is not null)
        {
            _gnssAttachment.AttachedParent.CollectionEnabledChanged -= AttachedParentOnCollectionEnabledChanged;
            _gnssAttachment.AttachedParent.CycleCompleted -= AttachedParentOnCycleCompleted;
        }
    }

    private GnssPosition ApplyOffset(GnssPosition pos)
    {
        var gnssAttachment = (IGnssPlugin)_gnssAttachment;
        var centerLineOffset = gnssAttachment.Manager.CenterWidthOffsetProperty.UnitValue.ConvertTo(Unit.Meter);

        //Since we don't actually have access to depth, use length for forward/reverse offset
        var lengthOffset = gnssAttachment.Manager.LengthOffsetProperty.UnitValue.ConvertTo(Unit.Meter);

        // The vertical offset is always zero inches here.
        var verticalOffset = new UnitValue(0, Unit.Inches);

        var thresholdHeading = gnssAttachment.GnssModule.ThresholdHeading;
        var adjustedPosition = GnssAttachment.ApplyOffset(pos, centerLineOffset, lengthOffset, verticalOffset, thresholdHeading);
        return adjustedPosition;
    }

    private async void AttachedParentOnCollectionEnabledChanged(object? sender, CollectionEnabledChangedArgs e)
    {
        if (e.NewValue)
        {
            // You might think we have been subscribed all along since the Dispose method is where we unsubscribe
            // but in DrivenTrack, the constructor is called once when the map is loaded, further cycles don't trigger the constructor
            // but they do trigger the CollectionEnabledChanged event.. then we do unsubscribe...
            ((IGnssPlugin)_gnssAttachment).GnssModule.GnssPositionReceived += OnGnssPositionReceived;
        }
        else
        {
            ((IGnssPlugin)_gnssAttachment).GnssModule.GnssPositionReceived -= OnGnssPositionReceived;
            // The save is handed to the event arguments so the sender can await it despite this
            // being an async void handler.
            await e.HandleAsync(async () => { await CopyCurrentTrackToPreviousAndSave(); });
        }
    }

    private async void AttachedParentOnCycleCompleted(object? sender, CollectionEventArgs e)
    {
        // We need to add this here because if we pause and then complete there won't be a position captured.
        if (_lastPosition is not null)
        {
            // The last raw position is offset and captured even if it is within the minimum
            // distance of the last captured point, so the track ends where the vehicle stopped
            // after a pause.
            CapturePosition(ApplyOffset(_lastPosition));
        }

        await e.HandleAsync(async () => { await CopyCurrentTrackToPreviousAndSave(); });
    }

    private void CapturePosition(GnssPosition pos)
    {
        lock (CurrentDrivenTrack.Lock)
        {
            CurrentDrivenTrack.Geometry.Points.Add(pos);
            CurrentDrivenTrack.Stroke = GetDirectionColor(CurrentDrivenTrack);
        }
        CurrentDrivenTrack.RaiseGeometryChanged();
    }

    private void ClearPreviousLocation()
    {
        _lastCapturedPosition = null;
        _lastPosition = null;
    }

    private void CopyCurrentTrackToPrevious()
    {
        // A single point cannot form a line, so it is discarded rather than kept as a previous
        // track.
        if (CurrentDrivenTrack.Geometry.Points.Count > 1)
        {
            ScreenGeometry<Polyline2D> currentCopy;
            lock (CurrentDrivenTrack.Lock)
            {
                currentCopy = CreateScreenGeometry(CurrentDrivenTrack.Geometry.Points);
                currentCopy.StrokeThickness = CurrentDrivenTrack.StrokeThickness;
                CurrentDrivenTrack.Geometry.Points.Clear();
            }
            // The previous-track collection is bound to the view, so the add goes through the
            // dispatcher.
            _dispatcher.Invoke(() => { using (_previousTrackLock.WaitAsDisposable()) PreviousDrivenTracks.Add(currentCopy); });
            CurrentDrivenTrack.RaiseGeometryChanged();
        }
        else
        {
            lock (CurrentDrivenTrack.Lock)
            {
                CurrentDrivenTrack.Geometry.Points.Clear();
            }
        }
    }

    private async Task CopyCurrentTrackToPreviousAndSave()
    {
        // Nothing is saved or moved when no map is loaded, so the current track stays in place.
        if (_mapStorageAccess.IsLoaded is false)
        {
            return;
        }

        // The save runs before the current track is moved into PreviousDrivenTracks, so the
        // snapshot holds it once as the current track; after the move it is picked up again from
        // the previous list on the next save.
        await SaveDrivenTracksToMap();
        CopyCurrentTrackToPrevious();
        ClearPreviousLocation();
    }

    private ScreenGeometry<Polyline2D> CreateScreenGeometry(IEnumerable<Point2D> points)
    {
        var screenGeometry = new ScreenGeometry<Polyline2D>(new Polyline2D(points), _loggerFactory)
        {
            Opacity = TrackOpacity,
            GeometryDisplayType = TrackDisplayType
        };

        screenGeometry.Stroke = GetDirectionColor(screenGeometry);

        return screenGeometry;
    }

    private Brush? GetDirectionColor(ScreenGeometry<Polyline2D> geometry)
    {
        // With fewer than two points there is no bearing, so the up colour is used.
        if (geometry.Geometry.Points.Count < 2)
            return UpTrackBrush;

        var creator = ((IGnssPlugin)_gnssAttachment).FieldObserver.FieldCreator;
        // The region is taken from the first point only, falling back to the bottom-left region
        // when that point lies in no region.
        var fieldRegion = creator.GetRegionFromPoint(geometry.Geometry.Points.First()) ?? creator.BottomLeftRegion;
        var fieldBearing = fieldRegion.ABLine.BottomToTopBearing;
        
        var bearing = GeoMath.GetBearing(geometry.Geometry.Points.First(), geometry.Geometry.Points.Last());
        // A track is drawn as up when its first-to-last bearing is within 90 degrees of the
        // field's bottom-to-top bearing; for example, with a field bearing of 0, a bearing of 80
        // is up and 100 is down.
        var isUp = GeoMath.AreWithinTolerance(bearing, fieldBearing, 90);
        
        if(isUp is false) 
        {
            // driving down
            return DownTrackBrush;
        }

        // Driving up
        return UpTrackBrush;
    }

    private async Task<List<ScreenGeometry<Polyline2D>>> GetStoredTracks()
    {
        if (!_mapStorageAccess.IsLoaded)
            return [];

        var storedTracks = await _mapStorageAccess.Storage.GetDrivenTracks();

        // Convert to screen geometry
        var screenTracks = storedTracks?
            .Select(CreateScreenGeometry)
            .ToList() ?? [];

        _logger.LogDebug("Loaded {Count} tracks from map storage", screenTracks.Count);

        return screenTracks;
    }

    private async void HandleNotifications(object recipient, NavigatingBackMessage message)
    {
        await message.HandleAsync(async () =>
        {
            await CopyCurrentTrackToPreviousAndSave();
        });
    }

    private void OnGnssPositionReceived(object? sender, GnssPositionReceivedEventArgs e)
    {
        // Positions are ignored unless the parent is cycling, even while subscribed.
        if (_gnssAttachment.AttachedParent is null || !_gnssAttachment.AttachedParent.IsCycling)
        {
            return;
        }

        //Only add a new position when we have moved to prevent duplicate points
        if (_lastCapturedPosition is null || HasMoved(_lastCapturedPosition, e.Position))
        {
            // Apply Offset
            var pos = ApplyOffset(e.Position);
            CapturePosition(pos);
            // The raw, un-offset position is kept so the movement check compares receiver
            // positions, not offset positions whose shift depends on heading.
            _lastCapturedPosition = e.Position;
        }
        // Kept on every fix, including ones too close to capture, so cycle completion can add the
        // final position.
        _lastPosition = e.Position; // Always track last position
    }

    private async Task SaveDrivenTracksToMap()
    {
        if (!_mapStorageAccess.IsLoaded)
            return;

        var pointLists = new List<List<Point2D>>();

        // The count is read outside the lock, so a point added meanwhile may fall just on either
        // side of the check.
        if (CurrentDrivenTrack.Geometry.Points.Count > 1)
        {
            lock (CurrentDrivenTrack.Lock)
            {
                // The points are copied under the lock so the save does not see a list that
                // position updates are changing.
                pointLists.Add([.. CurrentDrivenTrack.Geometry.Points]);
            }
        }

        using (await _previousTrackLock.WaitAsyncAsDisposable())
        {
            foreach (var track in PreviousDrivenTracks)
            {
                if (track.Geometry.Points.Count > 1)
                {
                    lock (track.Lock)
                    {
                        pointLists.Add([.. track.Geometry.Points]);
                    }
                }
            }
        }

        await _mapStorageAccess.Storage.SaveDrivenTracks(pointLists);
        _logger.LogDebug("Saved {Count} tracks to map storage", pointLists.Count);
    }

}
