namespace GARRINIX.Positioning {
    using System;
    using System.Globalization;
    using GARRINIX.Geometry;
    using GARRINIX.Units;

    /// <summary>
    /// A position reported by a GNSS receiver. As a <see cref="Point2D" />, X is the longitude and
    /// Y the latitude, both in signed decimal degrees (south and west are negative).
    /// </summary>
    public class GnssPosition : Point2D {
        /// <summary>
        /// Initializes a new instance of the <see cref="GnssPosition" /> class at 0, 0.
        /// </summary>
        public GnssPosition()
            : base(0, 0) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GnssPosition" /> class.
        /// </summary>
        /// <param name="latitude">The latitude in decimal degrees.</param>
        /// <param name="longitude">The longitude in decimal degrees.</param>
        public GnssPosition(double latitude, double longitude)
            : base(longitude, latitude) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GnssPosition" /> class.
        /// </summary>
        /// <param name="latitude">The latitude in decimal degrees.</param>
        /// <param name="longitude">The longitude in decimal degrees.</param>
        /// <param name="altitude">The altitude above mean sea level in metres.</param>
        public GnssPosition(double latitude, double longitude, double altitude)
            : base(longitude, latitude) {
            this.SeaLevelAltitude = altitude;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GnssPosition" /> class.
        /// </summary>
        /// <param name="utcTime">The satellite (UTC) time of the fix.</param>
        /// <param name="latitude">The latitude in decimal degrees.</param>
        /// <param name="longitude">The longitude in decimal degrees.</param>
        public GnssPosition(DateTime utcTime, double latitude, double longitude)
            : base(longitude, latitude) {
            this.TimeStamp = utcTime;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GnssPosition" /> class from the raw NMEA
        /// fields. For example, "4012.40566" with South gives -40.206761.
        /// </summary>
        /// <param name="utcTime">The satellite (UTC) time of the fix.</param>
        /// <param name="latitude">The NMEA latitude text, ddmm.mmmm.</param>
        /// <param name="longitude">The NMEA longitude text, dddmm.mmmm.</param>
        /// <param name="northSouth">The latitude hemisphere.</param>
        /// <param name="eastWest">The longitude hemisphere.</param>
        /// <param name="altitude">The altitude above mean sea level in metres.</param>
        public GnssPosition(DateTime utcTime, string latitude, string longitude, Direction northSouth, Direction eastWest, double altitude)
            : base(FromNmeaDegrees(longitude, eastWest), FromNmeaDegrees(latitude, northSouth)) {
            this.TimeStamp = utcTime;
            this.SeaLevelAltitude = altitude;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GnssPosition" /> class with a copy of every
        /// value of <paramref name="source" />. The accuracy object is shared, not copied.
        /// </summary>
        /// <param name="source">The position to copy.</param>
        public GnssPosition(GnssPosition source)
            : base(source.X, source.Y) {
            this.TimeStamp = source.TimeStamp;
            this.ReceiveTime = source.ReceiveTime;
            this.FixType = source.FixType;
            this.FixQuality = source.FixQuality;
            this.Accuracy = source.Accuracy;
            this.Speed = source.Speed;
            this.TrueHeading = source.TrueHeading;
            this.MagneticHeading = source.MagneticHeading;
            this.GeoidalAltitude = source.GeoidalAltitude;
            this.SeaLevelAltitude = source.SeaLevelAltitude;
            this.SatellitesInFix = source.SatellitesInFix;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GnssPosition" /> class at a point whose X is
        /// the longitude and Y the latitude.
        /// </summary>
        /// <param name="point">The point.</param>
        public GnssPosition(Point2D point)
            : base(point.X, point.Y) {
        }

        /// <summary>
        /// Gets or sets the accuracy of the position.
        /// </summary>
        public GnssPositionAccuracy Accuracy { get; set; }

        /// <summary>
        /// Gets the local receive time minus the satellite time, or null when either is unknown.
        /// For example, received at 12:00:00.250 for a fix at 12:00:00.000 gives 250 ms.
        /// </summary>
        public TimeSpan? ClockOffset {
            get { return this.ReceiveTime - this.TimeStamp; }
        }

        /// <summary>
        /// Gets or sets the fix quality.
        /// </summary>
        public FixQuality FixQuality { get; set; }

        /// <summary>
        /// Gets or sets the fix type.
        /// </summary>
        public FixType FixType { get; set; }

        /// <summary>
        /// Gets or sets the height of the geoid above the WGS84 ellipsoid in metres.
        /// </summary>
        public double? GeoidalAltitude { get; set; }

        /// <summary>
        /// Gets or sets the latitude in decimal degrees (the Y of the point).
        /// </summary>
        public double Latitude {
            get { return this.Y; }
            set { this.Y = value; }
        }

        /// <summary>
        /// Gets or sets the longitude in decimal degrees (the X of the point).
        /// </summary>
        public double Longitude {
            get { return this.X; }
            set { this.X = value; }
        }

        /// <summary>
        /// Gets or sets the magnetic heading in degrees.
        /// </summary>
        public double? MagneticHeading { get; set; }

        /// <summary>
        /// Gets or sets the local UTC time at which the position was received.
        /// </summary>
        public DateTime? ReceiveTime { get; set; }

        /// <summary>
        /// Gets or sets the number of satellites used in the fix.
        /// </summary>
        public int SatellitesInFix { get; set; }

        /// <summary>
        /// Gets or sets the altitude above mean sea level in metres; NaN when the source has none.
        /// </summary>
        public double SeaLevelAltitude { get; set; }

        /// <summary>
        /// Gets or sets the speed over ground.
        /// </summary>
        public Speed? Speed { get; set; }

        /// <summary>
        /// Gets or sets the satellite (UTC) time of the fix.
        /// </summary>
        public DateTime? TimeStamp { get; set; }

        /// <summary>
        /// Gets or sets the true heading (course over ground) in degrees.
        /// </summary>
        public double? TrueHeading { get; set; }

        #region Operators

        /// <summary>
        /// Check if two <see cref="GnssPosition" /> are equal.
        /// </summary>
        public static bool operator ==(GnssPosition left, GnssPosition right) {
            return object.Equals(left, right);
        }

        /// <summary>
        /// Check if two <see cref="GnssPosition" /> are not equal.
        /// </summary>
        public static bool operator !=(GnssPosition left, GnssPosition right) {
            return object.Equals(left, right) == false;
        }

        #endregion

        /// <summary>
        /// The mean of <paramref name="positions" />, or null when there are none. With
        /// <paramref name="useCartesian" /> the points are averaged as vectors on the unit sphere
        /// (right across the antimeridian and near the poles); otherwise latitude and longitude are
        /// averaged as plain numbers. The altitude is the mean sea-level altitude and the time stamp
        /// the latest one.
        /// </summary>
        public static GnssPosition Average(System.Collections.Generic.IEnumerable<GnssPosition> positions, bool useCartesian) {
            var list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(positions, p => p != null));
            if (list.Count == 0) {
                return null;
            }

            double latitude, longitude;
            if (useCartesian) {
                double x = 0, y = 0, z = 0;
                foreach (var p in list) {
                    var lat = p.Latitude.ToRadians();
                    var lon = p.Longitude.ToRadians();
                    x += Math.Cos(lat) * Math.Cos(lon);
                    y += Math.Cos(lat) * Math.Sin(lon);
                    z += Math.Sin(lat);
                }

                longitude = Math.Atan2(y, x).ToDegrees();
                latitude = Math.Atan2(z, Math.Sqrt(x * x + y * y)).ToDegrees();
            }
            else {
                latitude = System.Linq.Enumerable.Average(list, p => p.Latitude);
                longitude = System.Linq.Enumerable.Average(list, p => p.Longitude);
            }

            return new GnssPosition(latitude, longitude, System.Linq.Enumerable.Average(list, p => p.SeaLevelAltitude)) {
                TimeStamp = System.Linq.Enumerable.Max(list, p => p.TimeStamp)
            };
        }

        /// <summary>
        /// Tells whether two positions carry the same fix: time stamp, coordinates, altitudes, fix
        /// type and quality, speed, headings, satellite count and dilutions. The receive time is not
        /// compared, so a fix that only had its receive time corrected is still equivalent.
        /// </summary>
        public static bool AreEquivalent(GnssPosition first, GnssPosition second) {
            if (ReferenceEquals(first, second)) {
                return true;
            }

            if (ReferenceEquals(first, null) || ReferenceEquals(second, null)) {
                return false;
            }

            // double.Equals treats NaN as equal to NaN, so two positions without altitude match.
            return first.TimeStamp == second.TimeStamp
                   && first.Latitude.Equals(second.Latitude)
                   && first.Longitude.Equals(second.Longitude)
                   && first.SeaLevelAltitude.Equals(second.SeaLevelAltitude)
                   && first.GeoidalAltitude.Equals(second.GeoidalAltitude)
                   && first.FixType == second.FixType
                   && first.FixQuality == second.FixQuality
                   && first.Speed.Equals(second.Speed)
                   && first.TrueHeading.Equals(second.TrueHeading)
                   && first.MagneticHeading.Equals(second.MagneticHeading)
                   && first.SatellitesInFix == second.SatellitesInFix
                   && first.Accuracy == second.Accuracy;
        }

        /// <summary>
        /// Parses a coordinate. A format with minutes ("DDMM.MMMM") reads NMEA degrees and minutes;
        /// any other ("DD.DDDDDDDDD") reads decimal degrees.
        /// </summary>
        /// <returns>true if <paramref name="text" /> could be read; otherwise false with 0.</returns>
        public static bool TryParse(string text, string format, out double value, IFormatProvider provider) {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) {
                return false;
            }

            if (!double.TryParse(text.Trim(), NumberStyles.Float, provider, out var number)) {
                return false;
            }

            value = format != null && format.IndexOf('M') >= 0 ? FromDegreesMinutes(number) : number;
            return true;
        }

        /// <summary>
        /// Determines whether the specified object is a <see cref="GnssPosition" /> equivalent to
        /// this one (see <see cref="AreEquivalent" />).
        /// </summary>
        public override bool Equals(object obj) {
            return AreEquivalent(this, obj as GnssPosition);
        }

        /// <summary>
        /// Serves as a hash function; uses the time stamp and the coordinates.
        /// </summary>
        public override int GetHashCode() {
            var hashCode = this.TimeStamp.GetHashCode();
            hashCode = (hashCode * 397) ^ this.Latitude.GetHashCode();
            hashCode = (hashCode * 397) ^ this.Longitude.GetHashCode();
            return hashCode;
        }

        /// <summary>
        /// Gets the time since the position was received, or zero when its receive time is unknown.
        /// </summary>
        public TimeSpan GetElapsedTime() {
            return this.GetElapsedTime(DateTime.UtcNow);
        }

        /// <summary>
        /// Gets the time from the receive time to <paramref name="utcNow" />, or zero when the
        /// receive time is unknown.
        /// </summary>
        public TimeSpan GetElapsedTime(DateTime utcNow) {
            if (!this.ReceiveTime.HasValue) {
                return TimeSpan.Zero;
            }

            return utcNow - this.ReceiveTime.Value;
        }

        /// <summary>
        /// Carries the position forward along <paramref name="heading" /> by its speed times the time
        /// since it was received. For example, 2 m/s and 150 ms old gives 0.3 m. A position without
        /// speed or receive time is returned unchanged.
        /// </summary>
        public GnssPosition GetInterpolatedPosition(double heading) {
            if (!this.Speed.HasValue || !this.ReceiveTime.HasValue) {
                return this;
            }

            var elapsedTime = this.GetElapsedTime();
            var meters = this.Speed.Value.MetersPerSecond * elapsedTime.TotalSeconds;

            var coordinate = GreatCircle.GetDestinationCoordinate(this, heading, meters);
            coordinate.Speed = this.Speed;
            coordinate.TrueHeading = heading;
            coordinate.ReceiveTime = this.ReceiveTime.Value.Add(elapsedTime);
            return coordinate;
        }

        /// <summary>
        /// Returns the latitude and longitude with nine decimals, e.g. "41.751367107, -111.811878487".
        /// </summary>
        public override string ToString() {
            return string.Format(CultureInfo.CurrentCulture, "{0:0.000000000}, {1:0.000000000}", this.Latitude, this.Longitude);
        }

        /// <summary>
        /// Turns ddmm.mmmm into degrees: 4012.40566 gives 40 + 12.40566 / 60.
        /// </summary>
        private static double FromDegreesMinutes(double value) {
            var sign = value < 0 ? -1 : 1;
            value = Math.Abs(value);
            var degrees = Math.Floor(value / 100);
            var minutes = value - (degrees * 100);
            return sign * (degrees + (minutes / 60));
        }

        /// <summary>
        /// Reads an NMEA coordinate field; South and West make it negative. An empty or unreadable
        /// field (no fix) gives NaN.
        /// </summary>
        private static double FromNmeaDegrees(string text, Direction direction) {
            if (!TryParse(text, "DDMM.MMMM", out var degrees, CultureInfo.InvariantCulture)) {
                return double.NaN;
            }

            if (direction == Direction.South || direction == Direction.West) {
                degrees = -degrees;
            }

            return degrees;
        }
    }
}
