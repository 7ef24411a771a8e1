namespace GARRINIX.Positioning {
    using System.Collections.Generic;
    using GARRINIX.Geometry;

    /// <summary>
    /// Provides navigation for multiple waypoints.
    /// </summary>
    public sealed class MultiWaypointNavigationProvider : INavigationProvider {
        /// <summary>
        /// The list or array reference is held directly, not copied. Later changes to it are seen
        /// by MoveToNextWaypoint, but TotalWaypoints keeps its value from construction.
        /// </summary>
        private readonly IList<Point3D> _waypoints;
        private int _currentIndex;

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiWaypointNavigationProvider" /> class.
        /// </summary>
        /// <param name="waypoints">The waypoints.</param>
        public MultiWaypointNavigationProvider(params Point3D[] waypoints) {
            this._waypoints = waypoints;
            this._currentIndex = 0;
            // At least one waypoint is required. An empty array throws IndexOutOfRangeException
            // here.
            this.CurrentWaypoint = this._waypoints[this._currentIndex];
            this.TotalWaypoints = waypoints.Length;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiWaypointNavigationProvider" /> class.
        /// </summary>
        /// <param name="waypoints">The waypoints.</param>
        public MultiWaypointNavigationProvider(IList<Point3D> waypoints) {
            this._waypoints = waypoints;
            this._currentIndex = 0;
            // Same requirement as the params constructor; a null list throws on this access.
            this.CurrentWaypoint = this._waypoints[this._currentIndex];
            this.TotalWaypoints = waypoints.Count;
        }

        #region INavigationProvider Members

        /// <summary>
        /// Gets the current waypoint.
        /// </summary>
        /// <value>The current waypoint.</value>
        public Point3D CurrentWaypoint {
            get; private set;
        }

        /// <summary>
        /// Gets the current waypoint number.
        /// </summary>
        /// <value>The current waypoint number.</value>
        public int CurrentWaypointNumber {
            // One-based, so the first waypoint is number 1.
            get { return this._currentIndex + 1; }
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
            // Stops at the last waypoint and returns false from then on. It never wraps back to
            // the first.
            if (this._currentIndex + 1 < this._waypoints.Count) {
                this.CurrentWaypoint = this._waypoints[++this._currentIndex];
                return true;
            }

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
