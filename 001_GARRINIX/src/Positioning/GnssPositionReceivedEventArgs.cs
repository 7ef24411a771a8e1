namespace GARRINIX.Positioning {
    using System;

    /// <summary>
    /// Provides data for the <see cref="GnssDevice.PositionReceived" /> event.
    /// </summary>
    public class GnssPositionReceivedEventArgs : EventArgs {
        /// <summary>
        /// Initializes a new instance of the <see cref="GnssPositionReceivedEventArgs" /> class.
        /// </summary>
        /// <param name="position">The position.</param>
        public GnssPositionReceivedEventArgs(GnssPosition position) {
            // The position may be null; the tracker's handler ignores such events.
            this.Position = position;
        }

        /// <summary>
        /// Gets the position.
        /// </summary>
        public GnssPosition Position {
            get;
        }
    }
}
