namespace GARRINIX.Positioning {
    using System;
    using GARRINIX.Geometry;

    /// <summary>
    /// Contains event data related to arriving at a waypoint.
    /// </summary>
    public class WaypontArrivalEventArgs : EventArgs {
        /// <summary>
        /// Initializes a new instance of the <see cref="WaypontArrivalEventArgs" /> class.
        /// </summary>
        /// <param name="wayPoint">The way point.</param>
        /// <param name="nextWayPoint">The next way point.</param>
        /// <param name="totalWaypoints">The total waypoints.</param>
        /// <param name="nextWaypointNumber">The next waypoint number.</param>
        public WaypontArrivalEventArgs(Point3D wayPoint, Point3D nextWayPoint, int totalWaypoints, int nextWaypointNumber) {
            // Values are stored as given. Nothing checks that nextWaypointNumber lies within
            // totalWaypoints.
            this.WayPoint = wayPoint;
            this.NextWayPoint = nextWayPoint;
            this.TotalWaypoints = totalWaypoints;
            // The number is taken as given; the navigation providers number waypoints from 1.
            this.NextWaypointNumber = nextWaypointNumber;
        }

        /// <summary>
        /// The next waypoint.
        /// </summary>
        public Point3D NextWayPoint {
            get;
        }

        /// <summary>
        /// The number of the next waypoint.
        /// </summary>
        public int NextWaypointNumber {
            get;
        }

        /// <summary>
        /// The total number of waypoints.
        /// </summary>
        public int TotalWaypoints {
            get;
        }

        /// <summary>
        /// The current waypoint.
        /// </summary>
        public Point3D WayPoint {
            get;
        }
    }
}
