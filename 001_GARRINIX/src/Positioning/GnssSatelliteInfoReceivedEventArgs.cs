namespace GARRINIX.Positioning {
    using System;

    /// <summary>
    /// Event data that gets sent with the <see cref="GnssDevice.SatelliteInfoReceived" /> event.
    /// </summary>
    public class GnssSatelliteInfoReceivedEventArgs : EventArgs {
        /// <summary>
        /// Initializes a new instance of the <see cref="GnssSatelliteInfoReceivedEventArgs" /> class.
        /// </summary>
        /// <param name="gnssSatelliteInfo">The GPS satellite info.</param>
        public GnssSatelliteInfoReceivedEventArgs(GnssSatelliteInfo gnssSatelliteInfo) {
            // The reference is stored as given, with no null check. Handlers share the same
            // object, including its mutable satellite list.
            this.GnssSatelliteInfo = gnssSatelliteInfo;
        }

        /// <summary>
        /// Gets the GPS satellite info.
        /// </summary>
        /// <value>The GPS satellite info.</value>
        public GnssSatelliteInfo GnssSatelliteInfo {
            get;
        }
    }
}
