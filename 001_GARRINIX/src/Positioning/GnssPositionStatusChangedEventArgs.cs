namespace GARRINIX.Positioning {
    using System;

    /// <summary>
    /// Event data for the tracker
    /// </summary>
    public class GnssPositionStatusChangedEventArgs : EventArgs {
        /// <summary>
        /// Initializes a new instance of the <see cref="GnssPositionStatusChangedEventArgs" /> class.
        /// </summary>
        /// <param name="positionStatus">The positionStatus.</param>
        public GnssPositionStatusChangedEventArgs(GnssPositionStatus positionStatus) {
            // GnssPositionTracker.StatusChanged forwards subscriptions straight to the device, so
            // the tracker itself never raises this event.
            this.Status = positionStatus;
        }

        /// <summary>
        /// Gets the status.
        /// </summary>
        public GnssPositionStatus Status {
            get;
        }
    }
}
