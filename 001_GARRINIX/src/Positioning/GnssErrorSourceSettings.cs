namespace GARRINIX.Positioning {
    using System;

    /// <summary>
    /// The one-sigma range error budget of a fix, per error source, in metres. Used with a DOP to
    /// estimate the position error (see <see cref="GnssPositionAccuracy.CalculateEstimatedErrors" />).
    /// Sources left unset count as 0.
    /// </summary>
    public class GnssErrorSourceSettings {
        /// <summary>
        /// Gets or sets the ephemeris (orbit) error.
        /// </summary>
        public double EphemerisErrors { get; set; }

        /// <summary>
        /// Gets or sets the ionospheric delay error.
        /// </summary>
        public double IonosphericEffect { get; set; }

        /// <summary>
        /// Gets or sets the multipath error.
        /// </summary>
        public double MultipathDistortion { get; set; }

        /// <summary>
        /// Gets or sets the receiver noise.
        /// </summary>
        public double ReceiverNoise { get; set; }

        /// <summary>
        /// Gets or sets the satellite clock error.
        /// </summary>
        public double SatelliteClockErrors { get; set; }

        /// <summary>
        /// Gets or sets the tropospheric delay error.
        /// </summary>
        public double TroposphericEffects { get; set; }

        /// <summary>
        /// Gets the user equivalent range error: the root-sum-square of the sources, as they are
        /// independent. For example, 2, 1, 0.2 and 1 give about 2.46.
        /// </summary>
        public double UERE {
            get {
                return Math.Sqrt(
                    (this.EphemerisErrors * this.EphemerisErrors)
                    + (this.IonosphericEffect * this.IonosphericEffect)
                    + (this.MultipathDistortion * this.MultipathDistortion)
                    + (this.ReceiverNoise * this.ReceiverNoise)
                    + (this.SatelliteClockErrors * this.SatelliteClockErrors)
                    + (this.TroposphericEffects * this.TroposphericEffects));
            }
        }
    }
}
