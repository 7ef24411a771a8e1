namespace GARRINIX.Positioning {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using GARRINIX.Devices;
    using GARRINIX.Properties;
    using GARRINIX.Units;

    /// <summary>
    /// GPS Tracker.
    /// </summary>
    public class GnssPositionTracker {
        /// <summary>
        /// A new point closer than this to the last track point is dropped unless MinimumDistance
        /// is changed or set to null.
        /// </summary>
        private static readonly GeoDistance? DefaultMinimumDistance = new GeoDistance(3);

        private readonly IGnssDevice _gnssDevice;

        /// <summary>
        /// Holds at most the two most recently kept points, oldest first. It is trimmed after each
        /// enqueue.
        /// </summary>
        private readonly Queue<GnssPosition> _lastTrackPositions = new Queue<GnssPosition>();

        private readonly object _locker = new object();

        private Timer _activityTimer;

        private GnssPosition _lastReceived;

        private GeoDistance? _minimumDistance;

        private double? _pdopThreshold;

        /// <summary>
        /// Stored squared because it is compared with ratios of squared distances. 1.05 squared is
        /// 1.1025, which corresponds to a RouteAccuracy of 0.95.
        /// </summary>
        private double _tolerance = Math.Pow(1.05, 2);

        /// <summary>
        /// Initializes a new instance of the <see cref="GnssPositionTracker" /> class.
        /// </summary>
        /// <param name="device">The <see cref="IGnssDevice" /> to track.</param>
        public GnssPositionTracker(IGnssDevice device) {
            // By default a point must be at least 10 seconds after the last kept point. Null turns
            // this filter off.
            this.MinimumTime = new TimeSpan(0, 0, 10);
            this._gnssDevice = device ?? throw new ArgumentNullException(nameof(device));
            this._gnssDevice.GnssPositionReceived += this.WhenPositionIsReceived;
            this._minimumDistance = DefaultMinimumDistance;
        }

        /// <summary>
        /// Gets the last <see cref="GnssPosition" /> of the track.
        /// </summary>
        public GnssPosition LastTrackPosition {
            get {
                if (this._lastTrackPositions.Count > 0) {
                    // Queue has no indexer. The last element is the newest kept point.
                    return this._lastTrackPositions.ElementAt(this._lastTrackPositions.Count - 1);
                }

                return null;
            }
        }

        /// <summary>
        /// Gets or sets the minimum distance.
        /// </summary>
        /// <value>The minimum distance.</value>
        /// <exception cref="ArgumentException">When value is set to a value less than zero</exception>
        public GeoDistance? MinimumDistance {
            get { return this._minimumDistance; }
            set {
                // Null is allowed and turns the distance filter off.
                if (value != null) {
                    if (value.Value.Meters < 0) {
                        throw new ArgumentException(Resources.TheMinimumDistanceCannotBeNegative);
                    }
                }

                this._minimumDistance = value;
            }
        }

        /// <summary>
        /// Gets or sets the minimum time.
        /// </summary>
        /// <value>The minimum time.</value>
        public TimeSpan? MinimumTime { get; set; }

        /// <summary>
        /// Gets or sets the pdop threshold.
        /// </summary>
        /// <value>The PDOP threshold.</value>
        /// <exception cref="ArgumentException">When value is set to a value less than zero</exception>
        public double? PdopThreshold {
            get { return this._pdopThreshold; }
            set {
                // A lifted comparison with null is false, so null passes and turns the PDOP filter
                // off.
                if (value < 0) {
                    throw new ArgumentException(Resources.ThePdopThresholdCannotBeNegative);
                }

                this._pdopThreshold = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether dim backlight.
        /// </summary>
        /// <value><c>true</c> if dim backlight; otherwise, <c>false</c>.</value>
        public bool PreventBacklightDim { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether device suspend.
        /// </summary>
        /// <value><c>true</c> if device suspend; otherwise, <c>false</c>.</value>
        public bool PreventDeviceSuspend { get; set; }

        /// <summary>
        /// Gets or sets the route accuracy.
        /// </summary>
        /// <value>The route accuracy.</value>
        /// <exception cref="ArgumentException">If the value is less than 0.0 or greater than 1.0</exception>
        public double RouteAccuracy {
            // Inverse of the setter. Tolerance 1.1025 gives 2 - 1.05 = 0.95. Accuracy 1.0 maps to
            // tolerance 1, and 0.0 maps to 4.
            get { return 2 - Math.Sqrt(this._tolerance); }
            set {
                if (value < 0 || value > 1) {
                    throw new ArgumentException("RouteAccuracy must be a double between 0.0 and 1.0");
                }

                this._tolerance = Math.Pow(2 - value, 2);
            }
        }

        internal int ThrownPoints { get; private set; }

        /// <summary>
        /// Starts tracking the device.
        /// </summary>
        public void Start() {
            this._gnssDevice.EnableAsync();
            // A non-null timer is what lets WhenPositionIsReceived accept positions. The callback
            // fires every 50 seconds.
            this._activityTimer = new Timer(this.WhenActivityTimerTicks, null, 50000, 50000);
        }

        /// <summary>
        /// Stops tracking the device.
        /// </summary>
        public void Stop() {
            if (this._lastReceived != null) {
                // ensure that the last good track point gets put in the route and that we return to ready state
                lock (this._locker) {
                    var trackpointscount = this._lastTrackPositions.Count;
                    // Only a last-received point with a 2D or 3D fix that was not already kept is
                    // reported. It is raised as an event but not added to the queue.
                    if (trackpointscount > 0 && this._lastReceived != this.LastTrackPosition && this.CanAddPointIfFixIsGood(this._lastReceived.FixType)) {
                        // That point was counted as thrown when it was filtered out, and it is now
                        // reported after all.
                        this.ThrownPoints--;
                        this.RaiseTrackListChanged(this._lastReceived);
                    }
                }
            }

            // With both this and the timer cleared, positions received later are ignored until
            // Start is called again.
            this._lastReceived = null;

            if (this._activityTimer != null) {
                this._activityTimer.Dispose();
                this._activityTimer = null;
            }
        }

        /// <summary>
        /// Occurs when the position status of the tracked device has changed.
        /// </summary>
        public event EventHandler<GnssPositionStatusChangedEventArgs> StatusChanged {
            // Subscriptions go directly to the device's event; the tracker keeps no handler list
            // of its own.
            add { this._gnssDevice.GnssPositionStatusChanged += value; } remove { this._gnssDevice.GnssPositionStatusChanged -= value; }
        }

        /// <summary>
        /// Occurs when the track list has changed.
        /// </summary>
        public event EventHandler<TrackListChangedEventArgs> TrackListChanged;

        /// <summary>
        /// Raises the <see cref="TrackListChanged" /> event.
        /// </summary>
        /// <param name="lastPosition">The point.</param>
        protected void RaiseTrackListChanged(GnssPosition lastPosition) {
            // A local copy keeps a handler removed between the null check and the call from
            // causing a null invocation.
            var handler = this.TrackListChanged;
            if (handler != null) {
                handler(this, new TrackListChangedEventArgs(lastPosition));
            }
        }

        /// <summary>
        /// Only 2D and 3D fixes can enter the track. Any other fix type is rejected.
        /// </summary>
        private bool CanAddPointIfFixIsGood(FixType fixType) {
            bool returnValue;
            switch (fixType) {
                case FixType.TwoDimensional: // 2D
                    returnValue = true;
                    break;
                case FixType.ThreeDimensional:
                    returnValue = true;
                    break;
                default:
                    returnValue = false;
                    break;
            }

            return returnValue;
        }

        private double SquareDistance(double x, double y) {
            return x * x + y * y;
        }

        private void WhenActivityTimerTicks(object state) {
        }

        private void WhenPositionIsReceived(object sender, GnssPositionReceivedEventArgs e) {
            // Before Start or after Stop, positions are ignored and not even recorded as last
            // received.
            if (this._activityTimer == null) {
                return;
            }

            if (e.Position == null) {
                return;
            }

            // Recorded before the fix check, so Stop sees even a rejected point and rechecks its
            // fix.
            var pointToAdd = this._lastReceived = e.Position;

            if (!this.CanAddPointIfFixIsGood(pointToAdd.FixType)) {
                return;
            }

            // lock to prevent cleanup thread from competing with us for the points list
            lock (this._locker) {
                var trackpointscount = this._lastTrackPositions.Count;

                // if there is a previous track point then...
                if (trackpointscount >= 1) {
                    // ...discard point if PDOP threshold is set and PDOP is unknown or bad
                    if (this.PdopThreshold != null && (pointToAdd.Accuracy.PositionalDilution == null || pointToAdd.Accuracy.PositionalDilution > this.PdopThreshold)) {
                        this.ThrownPoints++;
                        return;
                    }

                    // ...discard point if MinimumTime filter is set and hasn't been exceeded
                    var timeSpan = pointToAdd.TimeStamp - this.LastTrackPosition.TimeStamp;
                    // If MinimumTime is null, the lifted comparison is false and no point is
                    // dropped for timing.
                    if (timeSpan < this.MinimumTime) {
                        this.ThrownPoints++;
                        return;
                    }

                    var distance = pointToAdd.DistanceTo(this.LastTrackPosition);

                    // ...discard point if MinimumDistance filter is set and hasn't been exceeded
                    if (this._minimumDistance.HasValue && distance < this._minimumDistance.Value) {
                        this.ThrownPoints++;
                        return;
                    }

                    // ...keep point if distance from line is not too small
                    if (trackpointscount >= 2) {
                        GnssPosition third = this._lastTrackPositions.ElementAt(0);
                        var a2 = this.SquareDistance(pointToAdd.Latitude - third.Latitude, pointToAdd.Longitude - third.Longitude);
                        var b2 = this.SquareDistance(this.LastTrackPosition.Latitude - pointToAdd.Latitude, this.LastTrackPosition.Longitude - pointToAdd.Longitude);

                        var c2 = a2 + b2;
                        if (Math.Abs(a2) > double.Epsilon && c2 >= a2 && (c2 / a2) < this._tolerance) {
                            this.ThrownPoints++;
                            return;
                        }
                    }
                }

                this._lastTrackPositions.Enqueue(pointToAdd);

                // get rid of any we don't need anymore.
                if (this._lastTrackPositions.Count > 2) {
                    // Keeps the queue at two entries: the previous kept point and this one.
                    this._lastTrackPositions.Dequeue();
                }
            }

            // Raised after the queue update, so LastTrackPosition already returns this point
            // inside handlers.
            this.RaiseTrackListChanged(pointToAdd);
        }
    }

    /// <summary>
    /// Event for when the track list changes.
    /// </summary>
    public class TrackListChangedEventArgs : EventArgs {
        /// <summary>
        /// Initializes a new instance of the <see cref="TrackListChangedEventArgs" /> class.
        /// </summary>
        /// <param name="added">The added.</param>
        public TrackListChangedEventArgs(GnssPosition added) {
            this.Added = added;
        }

        /// <summary>
        /// Gets the added.
        /// </summary>
        public GnssPosition Added {
            get;
        }
    }
}
