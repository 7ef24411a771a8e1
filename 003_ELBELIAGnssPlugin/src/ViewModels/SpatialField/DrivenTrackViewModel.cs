/*
 * Records the driven path as a polyline built from GNSS fixes, keeps finished polylines as
 * previous tracks, and persists all of them through map storage. The constructor loads the stored
 * tracks and subscribes to the attached parent's events and to messenger notifications. Positions
 * are subscribed to only while collection is enabled, and are appended only during cycling. A
 * cycle completing, collection being disabled, or a "NavigatingBack" notification each saves the
 * tracks, moves the current track into the previous ones and forgets the remembered positions.
 * Cleanup detaches every handler that the constructor and the collection toggle attach.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Gnss.Plugin.Utilities;
using ELBELIA.Gnss.Plugin.Views;
using SELVEREN.Common.Logging;
using SELVEREN.Common.Units;
using SELVEREN.Common.Core.Units;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;

namespace ELBELIA.Gnss.Plugin.ViewModels.SpatialField
{
    public class DrivenTrackViewModel : ICleanup
    {
        /// <summary>
        /// Used when the first-to-last bearing of a track is not within 90 degrees of its region's
        /// AB line bottom-to-top bearing; UpTrackBrush covers every other case, including tracks
        /// with fewer than two points.
        /// </summary>
        public static readonly Brush DownTrackBrush = Brushes.DarkRed;
        public static readonly Brush UpTrackBrush = Brushes.OrangeRed;
        /// <summary>
        /// A fix is appended only when it lies strictly farther than this from the last captured
        /// fix; for example, a 0.8 m move is skipped and a 1.2 m move is appended.
        /// </summary>
        public const double MinimumMetersBetweenTrackPoints = 1;
        public const GeometryDisplayType TrackDisplayType = GeometryDisplayType.DirectionalLine;
        public const double TrackOpacity = .5;

        private readonly IGnssAttachment _gnssAttachment;
        private readonly ILogger _logger;
        private readonly IMapStorageAccess _mapStorageAccess;
        /// <summary>
        /// Raw fix, before the offset, that was last appended; the distance check compares against
        /// this rather than the drawn point.
        /// </summary>
        private GnssPosition _lastCapturedPosition;
        /// <summary>
        /// Latest raw fix received while cycling, whether or not it was appended; it closes the
        /// track when a cycle completes.
        /// </summary>
        private GnssPosition _lastPosition;

        public DrivenTrackViewModel(IGnssAttachment gnssAttachment, IMapStorageAccess mapStorageAccess, ILogger logger)
        {
            _gnssAttachment = gnssAttachment;
            _mapStorageAccess = mapStorageAccess;
            _logger = logger;

            // The same instance is kept for the object's lifetime and is cleared in place rather
            // than replaced.
            CurrentDrivenTrack = CreateScreenGeometry(new List<Point2D>());
            PreviousDrivenTracks = new ObservableCollection<ScreenGeometry<Polyline2D>>(GetStoredTracks()); // initial load from storage

            // Without an attached parent, the position handler is never attached, so nothing is
            // recorded.
            if (_gnssAttachment.AttachedParent != null)
            {
                _gnssAttachment.AttachedParent.CollectionEnabledChanged += AttachedParentOnCollectionEnabledChanged;
                _gnssAttachment.AttachedParent.CycleCompleted += AttachedParentOnCycleCompleted;
            }

            Messenger.Default.Register<NotificationMessage<string>>(this, HandleNotifications);
        }

        public ScreenGeometry<Polyline2D> CurrentDrivenTrack { get; }

        public ObservableCollection<ScreenGeometry<Polyline2D>> PreviousDrivenTracks { get; }

        public void Cleanup()
        {
            Messenger.Default.Unregister<NotificationMessage<string>>(this, HandleNotifications);
            _gnssAttachment.GnssModule.GnssPositionReceived -= OnGnssPositionReceived;
            if (_gnssAttachment.AttachedParent != null)
            {
                _gnssAttachment.AttachedParent.CollectionEnabledChanged -= AttachedParentOnCollectionEnabledChanged;
                _gnssAttachment.AttachedParent.CycleCompleted -= AttachedParentOnCycleCompleted;
            }
        }

        /// <summary>
        /// Appends the latest fix even if it lies within 1 m of the last capture, so the track ends
        /// where the vehicle stopped, then finalizes the track.
        /// </summary>
        private void AttachedParentOnCycleCompleted(object sender, CollectionEventArgs e)
        {
            if (_lastPosition != null)
            {
                var path = ApplyOffset(_lastPosition);
                CapturePosition(path);
            }
            CopyCurrentTrackToPreviousAndSave();
        }

        /// <summary>
        /// Returns true when any repetitive trait has a stored value under its key that differs
        /// from today's date string; traits with no stored value are ignored, and disposed storage
        /// gives false.
        /// </summary>
        public static bool AreAnyRepetitiveTraitsFromYesterday(IMapStorageAccess mapStorageAccess,
            IEnumerable<Trait> traits)
        {
            if (mapStorageAccess.IsDisposed)
                return false;

            var possiblyDrivenTraits = traits.Where(trait => trait.Repetitive);
            // Local date at midnight in round-trip format with invariant culture, so the check is
            // exact string equality.
            var nowAsKeyString = DateTime.Now.Date.ToString("o", CultureInfo.InvariantCulture);
            foreach (var trait in possiblyDrivenTraits)
            {
                var key = GetLastRepIdKey(trait);
                if (mapStorageAccess.CachedStorage.HasSetting(key))
                {
                    var mostRecentDateStr = mapStorageAccess.CachedStorage.GetSetting(key, val => val);
                    if (mostRecentDateStr != nowAsKeyString)
                        return true;
                }
            }

            return false;
        }

        public static void DeleteDrivenTracks(IMapStorageAccess mapStorageAccess)
        {
            if (mapStorageAccess.IsDisposed)
                return;
            DeleteDrivenTracks(mapStorageAccess.Storage);
        }

        /// <summary>
        /// Deletes by saving an empty list of tracks, which overwrites whatever was stored.
        /// </summary>
        public static void DeleteDrivenTracks(IMapStorage mapStorage)
        {
            ReservedGnssSettings.SaveDrivenTracks(mapStorage, new List<List<Point2D>>());
        }

        private ScreenGeometry<Polyline2D> CreateScreenGeometry(IEnumerable<Point2D> points)
        {
            var polyline = new ScreenGeometry<Polyline2D>(new Polyline2D(points))
            {
                Opacity = TrackOpacity,
                GeometryDisplayType = TrackDisplayType
            };
            // Set after construction because the colour is computed from the geometry's own
            // points.
            polyline.Stroke = GetDirectionColor(polyline);
            return polyline;
        }

        private Brush GetDirectionColor(ScreenGeometry<Polyline2D> geometry)
        {
            // default to uptrack
            if (geometry.Geometry.Points.Count < 2)
                return UpTrackBrush;

            // fallback to bottom left region if we didn't go inside another region
            var fieldCreator = ((IGnssPlugin)_gnssAttachment).FieldObserver.FieldCreator;
            // The region is chosen by the first point of the track.
            var region = fieldCreator.GetRegionFromPoint(geometry.Geometry.Points.First()) ?? fieldCreator.BottomLeftRegion;
            var abLine = region.ABLine;

            var tangentLineBearing = abLine.BottomToTopBearing;
            var drivenLineBearing = GreatCircle.GetBearing(geometry.Geometry.Points.First(), geometry.Geometry.Points.Last());

            // Example: with an AB bearing of 0°, a driven bearing of 60° keeps the up brush and
            // 170° gives the down brush.
            var shouldUseUpTrackBrush = GreatCircle.AreWithinTolerance(drivenLineBearing, tangentLineBearing, 90);
            if (!shouldUseUpTrackBrush)
                return DownTrackBrush;

            return UpTrackBrush;
        }

        private static string GetLastRepIdKey(Trait trait)
        {
            // For example, a trait named "Weeds" gives "Weeds__Spatial__RepId".
            return trait.Name + "__Spatial__RepId";
        }

        private static bool HasMoved(Point2D previous, Point2D current)
        {
            return previous.DistanceTo(current).Meters > MinimumMetersBetweenTrackPoints;
        }

        /// <summary>
        /// Clears the current track and replaces the in-memory previous tracks with whatever
        /// storage holds, so unsaved previous entries are dropped.
        /// </summary>
        public void Reset()
        {
            lock (CurrentDrivenTrack.Lock)
            {
                CurrentDrivenTrack.Geometry.Points.Clear();
            }
            // Raised after the lock is released, the same order the other mutators use.
            CurrentDrivenTrack.RaiseGeometryChanged();

            // The collection itself serves as the lock for every access to the previous tracks.
            lock (PreviousDrivenTracks)
            {
                PreviousDrivenTracks.Clear();

                // load from storage
                var storedTracks = GetStoredTracks();
                foreach (var track in storedTracks)
                {
                    PreviousDrivenTracks.Add(track);
                }
            }
        }

        public void SetTrackThickness(double thickness)
        {
            // Changes of 0.01 or less are ignored to avoid redundant redraws; for example, 2.0 to
            // 2.005 does nothing.
            if (Math.Abs(CurrentDrivenTrack.StrokeThickness - thickness) > .01)
            {
                CurrentDrivenTrack.StrokeThickness = thickness;
                CurrentDrivenTrack.RaiseGeometryChanged();

                lock (PreviousDrivenTracks)
                {
                    foreach (var previousDrivenTrack in PreviousDrivenTracks)
                    {
                        previousDrivenTrack.StrokeThickness = thickness;
                        previousDrivenTrack.RaiseGeometryChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Enabling starts receiving fixes; disabling stops them and finalizes the current track.
        /// </summary>
        private void AttachedParentOnCollectionEnabledChanged(object sender, CollectionEnabledChangedArgs e)
        {
            if (e.NewValue)
            {
                _gnssAttachment.GnssModule.GnssPositionReceived += OnGnssPositionReceived;
            }
            else
            {
                _gnssAttachment.GnssModule.GnssPositionReceived -= OnGnssPositionReceived;

                CopyCurrentTrackToPreviousAndSave();
            }
        }

        /// <summary>
        /// Moves the current track into the previous ones only when it has at least two points; a
        /// single point is simply cleared.
        /// </summary>
        private void CopyCurrentTrackToPrevious()
        {
            if (CurrentDrivenTrack.Geometry.Points.Count > 1)
            {
                ScreenGeometry<Polyline2D> copyScreenGeometry;
                lock (CurrentDrivenTrack.Lock)
                {
                    // The copy keeps the current thickness and is built under the lock before the
                    // points are cleared, so no fix lands between the copy and the clear.
                    copyScreenGeometry = CreateScreenGeometry(CurrentDrivenTrack.Geometry.Points);
                    copyScreenGeometry.StrokeThickness = CurrentDrivenTrack.StrokeThickness;
                    CurrentDrivenTrack.Geometry.Points.Clear();
                }

                lock (PreviousDrivenTracks)
                {
                    PreviousDrivenTracks.Add(copyScreenGeometry);
                }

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

        /// <summary>
        /// Saves first while the current track is still its own entry, then moves it and forgets
        /// the positions. With disposed storage, none of these steps runs, so the current track
        /// stays in place.
        /// </summary>
        private void CopyCurrentTrackToPreviousAndSave()
        {
            if (_mapStorageAccess.IsDisposed)
                return;

            SaveDrivenTracksToMap();
            CopyCurrentTrackToPrevious();
            // Ensures the next fix starts a fresh track without a distance check, and that a stale
            // last fix is not appended when the next cycle completes.
            ClearPreviousLocation();
        }

        private void ClearPreviousLocation()
        {
            _lastCapturedPosition = null;
            _lastPosition = null;
        }

        private List<ScreenGeometry<Polyline2D>> GetStoredTracks()
        {
            if (_mapStorageAccess.IsDisposed)
                return new List<ScreenGeometry<Polyline2D>>();

            var points = ReservedGnssSettings.GetDrivenTracks(_mapStorageAccess.Storage);
            // A null result from storage becomes an empty list; each stored point list is coloured
            // by its own direction.
            var result = points?.Select(CreateScreenGeometry).ToList() ?? new List<ScreenGeometry<Polyline2D>>();
            _logger.Debug($"Loaded {result.Count} tracks from map storage");
            return result;
        }

        private void HandleNotifications(NotificationMessage<string> obj)
        {
            if (obj.Notification == "NavigatingBack")
            {
                CopyCurrentTrackToPreviousAndSave();
            }
        }

        /// <summary>
        /// Ignores fixes unless the parent is cycling. The first fix after a clear is always
        /// captured, and later fixes are captured when they lie more than 1 m from the last
        /// captured raw fix. The offset is applied only to the point that is drawn.
        /// </summary>
        private void OnGnssPositionReceived(object sender, GnssPositionReceivedEventArgs e)
        {
            if (_gnssAttachment.AttachedParent == null || !_gnssAttachment.AttachedParent.IsCycling)
                return;

            if (_lastCapturedPosition == null || HasMoved(_lastCapturedPosition, e.Position))
            {
                var path = ApplyOffset(e.Position);

                CapturePosition(path);

                _lastCapturedPosition = e.Position;
            }

            _lastPosition = e.Position;
        }

        private void CapturePosition(GnssPosition pos)
        {
            lock (CurrentDrivenTrack.Lock)
            {
                CurrentDrivenTrack.Geometry.Points.Add(pos);
                // The colour is recomputed on each append from the first point to the newest, so a
                // track can switch colour while it is being driven.
                CurrentDrivenTrack.Stroke = GetDirectionColor(CurrentDrivenTrack);
            }
            CurrentDrivenTrack.RaiseGeometryChanged();
        }

        private GnssPosition ApplyOffset(GnssPosition pos)
        {
            // Width and length offsets come from the manager in meters, the pitch offset is zero,
            // and the heading is the module's threshold heading.
            UnitValue centerWidthOffset = ((IGnssPlugin)_gnssAttachment).Manager.CenterWidthOffsetProperty.UnitValue.ConvertTo(Unit.Meter);
            UnitValue lengthOffset = ((IGnssPlugin)_gnssAttachment).Manager.LengthOffsetProperty.UnitValue.ConvertTo(Unit.Meter);
            UnitValue pitchOffset = new UnitValue(0, Unit.Inches);
            double heading = _gnssAttachment.GnssModule.ThresholdHeading;
            var path = GnssAttachment.ApplyOffset(pos, centerWidthOffset, lengthOffset, pitchOffset, heading);
            return path;
        }

        /// <summary>
        /// Snapshots the current track followed by each previous track, taking every list under its
        /// own lock and skipping any with fewer than two points, then overwrites the stored set.
        /// For example, a current track of 5 points plus previous tracks of 3 points and 1 point
        /// stores 2 lists.
        /// </summary>
        private void SaveDrivenTracksToMap()
        {
            if (_mapStorageAccess.IsDisposed)
                return;

            var tracksToStore = new List<List<Point2D>>();
            if (CurrentDrivenTrack.Geometry.Points.Count > 1)
            {
                lock (CurrentDrivenTrack.Lock)
                {
                    tracksToStore.Add(new List<Point2D>(CurrentDrivenTrack.Geometry.Points));
                }
            }

            lock (PreviousDrivenTracks)
            {
                foreach (var ssPolyline  in PreviousDrivenTracks)
                {
                    if (ssPolyline.Geometry.Points.Count > 1)
                    {
                        lock (ssPolyline.Lock)
                        {
                            tracksToStore.Add(new List<Point2D>(ssPolyline.Geometry.Points));
                        }
                    }
                }
            }

            ReservedGnssSettings.SaveDrivenTracks(_mapStorageAccess.Storage, tracksToStore);
            _logger.Debug($"Saved {tracksToStore.Count} tracks to map storage");
        }
    }
}
