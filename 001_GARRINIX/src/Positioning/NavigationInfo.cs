namespace GARRINIX.Positioning {
    using GARRINIX.Units;

    /// <summary>
    /// Contains information regarding location and trajectory of an object.
    /// </summary>
    public class NavigationInfo {
        /// <summary>
        /// Initializes a new instance of the <see cref="NavigationInfo" /> class.
        /// </summary>
        /// <param name="lastKnownCourse">The last known course.</param>
        /// <param name="lastKnownRelativeBearing">The last known relative bearing.</param>
        /// <param name="lastKnownDistanceToWaypoint">The last known distance to waypoint.</param>
        public NavigationInfo(double? lastKnownCourse, double? lastKnownRelativeBearing, GeoDistance? lastKnownDistanceToWaypoint) {
            // The three last-known values are fixed at construction. The calculated values,
            // positions and averages are set afterwards.
            this.LastKnownCourse = lastKnownCourse;
            // The value passed as a relative bearing is exposed as LastKnownBearingToWaypoint.
            this.LastKnownBearingToWaypoint = lastKnownRelativeBearing;
            this.LastKnownDistanceToWaypoint = lastKnownDistanceToWaypoint;
        }

        /// <summary>
        /// Gets or sets the bearing to waypoint moving average object.
        /// </summary>
        /// <value>The bearing to waypoint moving average object.</value>
        public AngularMovingAverage BearingToWaypointAverage {
            // Nothing is created here, so this stays null until assigned. The same holds for
            // CourseOverGroundAverage.
            get; set;
        }

        /// <summary>
        /// Gets or sets the course over ground average object.
        /// </summary>
        /// <value>Gets or sets the course over ground average object.</value>
        public AngularMovingAverage CourseOverGroundAverage {
            get; set;
        }

        /// <summary>
        /// Gets or sets the current position.
        /// </summary>
        /// <value>The current position.</value>
        public GnssPosition CurrentPosition {
            // Unset until assigned; the constructor does not take positions.
            get; set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the current position is in the waypoint threshold.
        /// </summary>
        /// <value><c>true</c> if in waypoint threshold; otherwise, <c>false</c>.</value>
        public bool InWaypointThreshold {
            // Defaults to false until set.
            get; set;
        }

        /// <summary>
        /// Gets or sets the last calculated relative bearing.
        /// </summary>
        /// <value>The last calculated relative bearing.</value>
        public double? LastCalculatedBearingToWaypoint {
            // Separate from LastKnownBearingToWaypoint, which cannot change after construction.
            get; set;
        }

        /// <summary>
        /// Gets or sets the last calculated course.
        /// </summary>
        /// <value>The last calculated course.</value>
        public double? LastCalculatedCourse {
            get; set;
        }

        /// <summary>
        /// Gets the last known relative bearing.
        /// </summary>
        /// <value>The last known relative bearing.</value>
        public double? LastKnownBearingToWaypoint {
            get;
        }

        /// <summary>
        /// Gets the last know course.
        /// </summary>
        /// <value>The last know course.</value>
        public double? LastKnownCourse {
            get;
        }

        /// <summary>
        /// Gets the last known distance to waypoint.
        /// </summary>
        /// <value>The last known distance to waypoint.</value>
        public GeoDistance? LastKnownDistanceToWaypoint {
            get;
        }

        /// <summary>
        /// Gets or sets the previous position.
        /// </summary>
        /// <value>The previous position.</value>
        public GnssPosition PreviousPosition {
            // Unset until assigned, like CurrentPosition.
            get; set;
        }
    }
}
