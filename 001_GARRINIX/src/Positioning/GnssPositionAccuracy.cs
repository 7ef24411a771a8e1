namespace GARRINIX.Positioning {
    using System;
    using GARRINIX.Nmea;

    /// <summary>
    /// Represents the accuracy and useablity of a particular GPS position.
    /// </summary>
    public class GnssPositionAccuracy {
        /// <summary>
        /// Last fallback for EstimatedHorizontalError. It is used only when there is neither an RRE
        /// horizontal estimate nor both latitude and longitude error estimates.
        /// </summary>
        private double? _estimatedHorizontalError;
        /// <summary>
        /// Last fallback for EstimatedVerticalError, after the RRE vertical estimate and the GBS
        /// altitude error estimate.
        /// </summary>
        private double? _estimatedVerticalError;

        /// <summary>
        /// Initializes a new instance of the <see cref="GnssPositionAccuracy" /> class.
        /// </summary>
        /// <param name="hDop">The horizontal dilution.</param>
        /// <param name="vDop">The vertical dilution.</param>
        /// <param name="pDop">The positional dilution.</param>
        public GnssPositionAccuracy(double? hDop, double? vDop, double? pDop) {
            this.HorizontalDilution = hDop;
            this.VerticalDilution = vDop;
            this.PositionalDilution = pDop;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GnssPositionAccuracy" /> class.
        /// </summary>
        internal GnssPositionAccuracy() {
            // Empty
        }

        /// <summary>
        /// Gets or sets the altitude error estimation.
        /// </summary>
        /// <value>The altitude error estimation.</value>
        public double? AltitudeErrorEstimation { get; internal set; }

        /// <summary>
        /// Gets an empty <see cref="GnssPositionAccuracy" />
        /// </summary>
        public static GnssPositionAccuracy Empty {
            // Each call returns a new instance with every value null, so callers can change one
            // without affecting any other.
            get { return new GnssPositionAccuracy(); }
        }

        /// <summary>
        /// Gets the estimated (calculated) horizontal error.
        /// </summary>
        /// <value>The estimated horizontal error.</value>
        public double? EstimatedHorizontalError {
            get {
                // Precedence: the RRE estimate first, then the combined latitude/longitude error,
                // then the DOP-based value from CalculateEstimatedErrors or the setter.
                if (this.EstimatedHorizontalPositionError.HasValue) {
                    return this.EstimatedHorizontalPositionError;
                }

                if (this.LatitudeErrorEstimation.HasValue) {
                    if (this.LongitudeErrorEstimation.HasValue) {
                        // Root-sum-square of the two axis errors. For example, latitude 3 and
                        // longitude 4 give 5.
                        return Math.Sqrt(Math.Pow(this.LongitudeErrorEstimation.Value, 2) + Math.Pow(this.LatitudeErrorEstimation.Value, 2));
                    }
                }

                return this._estimatedHorizontalError;
            } protected internal set { this._estimatedHorizontalError = value; }
        }

        /// <summary>
        /// Gets or sets the estimated horizontal position error.
        /// </summary>
        /// <value>The estimated horizontal position error.</value>
        public double? EstimatedHorizontalPositionError { get; private set; }

        /// <summary>
        /// Gets the estimated (calculated) vertical error.
        /// </summary>
        /// <value>The estimated vertical error.</value>
        public double? EstimatedVerticalError {
            // Same precedence idea as the horizontal error: RRE first, then the GBS altitude
            // error, then the DOP-based value.
            get { return this.EstimatedVerticalPositionError ?? (this.AltitudeErrorEstimation ?? this._estimatedVerticalError); }
        }

        /// <summary>
        /// Gets or sets the estimated vertical position error.
        /// </summary>
        /// <value>The estimated vertical position error.</value>
        public double? EstimatedVerticalPositionError { get; private set; }

        /// <summary>
        /// Gets or sets the error estimate for the excluded measurement.
        /// </summary>
        /// <value>The excluded measurement error estimate.</value>
        public double? ExcludedMeasurementErrorEstimate { get; internal set; }

        /// <summary>
        /// Gets the horizontal dilution of precision.
        /// </summary>
        public double? HorizontalDilution { get; private set; }

        /// <summary>
        /// Gets or sets the latitude error estimation.
        /// </summary>
        /// <value>The latitude error estimation.</value>
        public double? LatitudeErrorEstimation { get; internal set; }

        /// <summary>
        /// Gets or sets the longitude error estimation.
        /// </summary>
        /// <value>The longitude error estimation.</value>
        public double? LongitudeErrorEstimation { get; internal set; }

        /// <summary>
        /// Gets the position dilution of precision.
        /// </summary>
        public double? PositionalDilution { get; private set; }

        /// <summary>
        /// Gets or sets the PRN of the satellite that failed integrity monitoring.
        /// </summary>
        /// <value>The PRN of the failed satellite.</value>
        public int? PrnOfFailedSatellite { get; internal set; }

        /// <summary>
        /// Gets or sets the standard deviation of the position.
        /// </summary>
        /// <value>The standard deviation of the position.</value>
        public double? StandardDeviationOfPosition { get; internal set; }

        /// <summary>
        /// Gets the vertical dilution of precision.
        /// </summary>
        public double? VerticalDilution { get; private set; }

        #region Operators

        /// <summary>
        /// Check if two <see cref="GnssPositionAccuracy" /> are equal.
        /// </summary>
        /// <param name="left">A <see cref="GnssPositionAccuracy" /> instance.</param>
        /// <param name="right">A <see cref="GnssPositionAccuracy" /> instance.</param>
        /// <returns>true if both left and right are equal, false if not.</returns>
        public static bool operator ==(GnssPositionAccuracy left, GnssPositionAccuracy right) {
            // object.Equals handles null on either side before calling the override, so neither
            // operator throws on null operands.
            return object.Equals(left, right);
        }

        /// <summary>
        /// Check if two <see cref="GnssPositionAccuracy" /> are not equal.
        /// </summary>
        /// <param name="left">A <see cref="GnssPositionAccuracy" /> instance.</param>
        /// <param name="right">A <see cref="GnssPositionAccuracy" /> instance.</param>
        /// <returns>true if both left and right are not equal, false if they are equal.</returns>
        public static bool operator !=(GnssPositionAccuracy left, GnssPositionAccuracy right) {
            return object.Equals(left, right) == false;
        }

        #endregion

        /// <summary>
        /// Fills the DOP-based fallbacks as UERE * sigma * DOP. For example, UERE 5, sigma 2 and
        /// HDOP 1.5 give 15. Both HDOP and VDOP are required: if either is missing, both fallbacks
        /// are cleared. PDOP is not used.
        /// </summary>
        public void CalculateEstimatedErrors(GnssErrorSourceSettings settings, double sigma) {
            if (!this.HorizontalDilution.HasValue || !this.VerticalDilution.HasValue) {
                this._estimatedHorizontalError = null;
                this._estimatedVerticalError = null;
                return;
            }

            this._estimatedHorizontalError = settings.UERE * sigma * this.HorizontalDilution.Value;
            this._estimatedVerticalError = settings.UERE * sigma * this.VerticalDilution.Value;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object" /> is equal to the current
        /// <see cref="T:System.Object" />.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object" /> to compare with the current <see cref="T:System.Object" />.</param>
        /// <returns>
        /// true if the specified <see cref="T:System.Object" /> is equal to the current
        /// <see cref="T:System.Object" /> otherwise, false.
        /// </returns>
        public override bool Equals(object obj) {
            if (obj == null) {
                return false;
            }

            if (ReferenceEquals(this, obj)) {
                return true;
            }

            // Requires an exact type match, so an instance of a derived type never equals a base
            // instance.
            if (obj.GetType() != this.GetType()) {
                return false;
            }

            return this.Equals((GnssPositionAccuracy)obj);
        }

        /// <summary>
        /// Serves as a hash function for a <see cref="T:System.Object" />.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object" />.
        /// </returns>
        public override int GetHashCode() {
            // The hash uses only the three DOPs, matching Equals. Instances that differ only in
            // their error estimates are equal and hash alike.
            var hashCode = this.HorizontalDilution.GetHashCode();
            hashCode = (hashCode * 397) ^ this.PositionalDilution.GetHashCode();
            hashCode = (hashCode * 397) ^ this.VerticalDilution.GetHashCode();
            return hashCode;
        }

        public void UpdateFromGbs(NmeaStringGbs gbs) {
            // Every GBS value overwrites the stored one, including with null.
            this.LatitudeErrorEstimation = gbs.LatitudeErrorEstimation;
            this.LongitudeErrorEstimation = gbs.LongitudeErrorEstimation;
            this.AltitudeErrorEstimation = gbs.AltitudeErrorEstimation;
            this.PrnOfFailedSatellite = gbs.PrnOfFailedSatellite;
            this.ExcludedMeasurementErrorEstimate = gbs.MeasurementErrorEstimate;
            this.StandardDeviationOfPosition = gbs.StandardDeviationOfPosition;
        }

        public void UpdateFromGsa(NmeaStringGsa gsa) {
            this.PositionalDilution = gsa.Pdop;
            this.HorizontalDilution = gsa.Hdop;
            this.VerticalDilution = gsa.Vdop;
        }

        public void UpdateFromGst(NmeaStringGst gst) {
            // GST fills the latitude/longitude errors only when both are empty. GBS overwrites
            // unconditionally, so GBS values win whichever sentence arrives first.
            if (!this.LatitudeErrorEstimation.HasValue) {
                if (!this.LongitudeErrorEstimation.HasValue) {
                    this.LatitudeErrorEstimation = gst.LatitudeErrorStandardDeviation;
                    this.LongitudeErrorEstimation = gst.LongitudeErrorStandardDeviation;
                }
            }
        }

        public void UpdateFromRre(NmeaStringRre rre) {
            // RRE values take precedence over every other source in the EstimatedHorizontalError
            // and EstimatedVerticalError getters.
            this.EstimatedHorizontalPositionError = rre.HorizontalErrorEstimate;
            this.EstimatedVerticalPositionError = rre.VerticalErrorEstimate;
        }

        /// <summary>
        /// Equality compares only the horizontal, positional and vertical dilutions.
        /// </summary>
        protected bool Equals(GnssPositionAccuracy other) {
            return this.HorizontalDilution.Equals(other.HorizontalDilution) && this.PositionalDilution.Equals(other.PositionalDilution) && this.VerticalDilution.Equals(other.VerticalDilution);
        }
    }
}
