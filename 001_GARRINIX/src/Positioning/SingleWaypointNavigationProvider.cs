namespace GARRINIX.Positioning {
    using GARRINIX.Geometry;

    /// <summary>
    /// Provides navigation for a single waypoint.
    /// </summary>
    public sealed class SingleWaypointNavigationProvider : INavigationProvider {
        /// <summary>
        /// Initializes a new instance of the <see cref="SingleWaypointNavigationProvider" /> class.
        /// </summary>
        /// <param name="waypoint">The waypoint.</param>
        public SingleWaypointNavigationProvider(Point3D waypoint) {
            // Stored as given, with no null check.
            this.CurrentWaypoint = waypoint;
            // Always reports waypoint 1 of 1.
            this.CurrentWaypointNumber = 1;
            this.TotalWaypoints = 1;
        }

        #region INavigationProvider Members

        /// <summary>
        /// Gets the current waypoint.
        /// </summary>
        /// <value>The current waypoint.</value>
        public Point3D CurrentWaypoint {
            get;
        }

        /// <summary>
        /// Gets the current waypoint number.
        /// </summary>
        /// <value>The current waypoint number.</value>
        public int CurrentWaypointNumber {
            get;
        }

        /// <summary>
        /// Gets the total waypoints.
        /// </summary>
        /// <value>The total waypoints.</value>
        public int TotalWaypoints {
            get;
        }

        /// <summary>
        /// Moves the navigation provider to the next waypoint.
        /// </summary>
        /// <returns>A value indicating whether the provider was able to mote to the next waypoint.</returns>
        public bool MoveToNextWaypoint() {
            // There is only one waypoint, so the provider never advances.
            return false;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose() {
        }

        #endregion
    }
}
