namespace GARRINIX.Positioning {
    using System;
    using System.Text;

    /// <summary>
    /// This object represents the satellite values.
    /// </summary>
    public sealed class Satellite {
        /// <summary>
        /// Initializes a new instance of the <see cref="Satellite" /> class.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="elevation">The elevation.</param>
        /// <param name="azimuth">The azimuth.</param>
        /// <param name="snr">The SNR.</param>
        public Satellite(int id, int elevation, int azimuth, int snr) {
            // UsedInFix starts as null, meaning unknown, until GnssSatelliteInfo sets it from GSA
            // data.
            this.Id = id;
            this.Elevation = elevation;
            this.Azimuth = azimuth;
            this.SignalToNoiseRatio = snr;
        }

        /// <summary>
        /// Gets the azimuth.
        /// </summary>
        public int Azimuth {
            get;
        }

        /// <summary>
        /// Gets the elevation.
        /// </summary>
        public int Elevation {
            get;
        }

        /// <summary>
        /// Gets the ID.
        /// </summary>
        public int Id {
            get;
        }

        /// <summary>
        /// Gets the SNR.
        /// </summary>
        public int SignalToNoiseRatio {
            get;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is in use.
        /// </summary>
        /// <value><c>true</c> if this instance is in use; otherwise, <c>false</c>.</value>
        public bool? UsedInFix {
            get; internal set;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object" /> is equal to the current
        /// <see cref="T:System.Object" />.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object" /> to compare with the current <see cref="T:System.Object" />.</param>
        /// <returns>
        /// true if the specified <see cref="T:System.Object" /> is equal to the current
        /// <see cref="T:System.Object" />; otherwise, false.
        /// </returns>
        public override bool Equals(object obj) {
            if (obj == null) {
                return false;
            }

            if (ReferenceEquals(this, obj)) {
                return true;
            }

            var other = obj as Satellite;
            // Satellites are equal when their Ids match. Elevation, azimuth, SNR and UsedInFix are
            // ignored.
            return other != null && this.Equals(other);
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object" />.
        /// </returns>
        public override int GetHashCode() {
            // Hashing by Id alone matches Equals, so list and hash lookups find a satellite by Id.
            return this.Id;
        }

        /// <summary>
        /// Gets the satellite's piot X offset.
        /// </summary>
        /// <param name="radiusMultiplier">The radius multiplier.</param>
        /// <returns>The satellite's plot X offset.</returns>
        public int GetPlotXOffset(double radiusMultiplier) {
            // Radial distance on a sky plot: elevation 90 (zenith) lands at the centre and 0
            // (horizon) lands at 90 * radiusMultiplier. For example, elevation 30 with multiplier
            // 2 gives 120. A placeholder elevation of -1 lands just past the horizon.
            var azimuthElevationIntersect = (90 - this.Elevation) * radiusMultiplier; // dist from center
            // Converts degrees to radians. Azimuth 0 (north) gives x = 0 and azimuth 90 (east)
            // gives x = r. The int cast truncates toward zero.
            return (int)(azimuthElevationIntersect * Math.Sin(this.Azimuth * (Math.PI / 180)));
        }

        /// <summary>
        /// Gets the satellite's plot Y offset.
        /// </summary>
        /// <param name="radiusMultiplier">The radius multiplier.</param>
        /// <returns>The satellite's plot Y offset.</returns>
        public int GetPlotYOffset(double radiusMultiplier) {
            var azimuthElevationIntersect = (90 - this.Elevation) * radiusMultiplier;
            // The cosine puts north (azimuth 0) at +r before the inversion below, which suits
            // screen coordinates where y grows downward.
            var y = (int)(azimuthElevationIntersect * Math.Cos(this.Azimuth * (Math.PI / 180)));

            // invert for north
            y = -y;

            return y;
        }

        /// <summary>
        /// Returns a <see cref="string" /> that represents the current <see cref="object" />.
        /// </summary>
        /// <returns>A <see cref="string" /> that represents the current <see cref="object" />.</returns>
        public override string ToString() {
            var sb = new StringBuilder();
            sb.Append("ID: " + this.Id).Append(Environment.NewLine);
            sb.Append(" Elevation: " + this.Elevation).Append(Environment.NewLine);
            sb.Append(" Azimuth: " + this.Azimuth).Append(Environment.NewLine);
            sb.Append(" SNR: " + this.SignalToNoiseRatio).Append(Environment.NewLine);
            // A null UsedInFix prints as an empty value.
            sb.Append(" Is In Use: " + this.UsedInFix).Append(Environment.NewLine);

            return sb.ToString();
        }

        /// <summary>
        /// Only the Id is compared; the public Equals has already excluded null.
        /// </summary>
        private bool Equals(Satellite other) {
            return this.Id == other.Id;
        }
    }
}
