using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Core;
using GARRINIX;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using SELVEREN.Common;

namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// An emulator navigator that goes to each waypoint sequentially.
    /// </summary>
    public class WaypointEmulatorNavigator : IEmulatorNavigator, ISpeedHeadingEmulatorNavigator
    {
        private double _heading;
        private double _speed;

        /// <summary>
        /// Initializes a new instance of the <see cref="WaypointEmulatorNavigator"/> class.
        /// </summary>
        public WaypointEmulatorNavigator()
        {
            // A concurrent queue, because the queue can be cleared and refilled outside Update.
            Waypoints = new ConcurrentQueue<GnssPosition>();
        }

        /// <summary>
        /// Gets the instance of <see cref="ConcurrentQueue{T}"/> that contains the waypoints to navigate towards.
        /// </summary>
        public ConcurrentQueue<GnssPosition> Waypoints { get; }

        /// <inheritdoc />
        public Tuple<GnssPosition, double, double> Update(double interval, GnssPosition position)
        {
            if (!Waypoints.Any())
            {
                // With no waypoints, the position and heading are returned unchanged.
                return new Tuple<GnssPosition, double, double>(position, Speed, Heading);
            }

            // The distance budget for this step is in meters; for example, an interval of 0.5 ×
            // speed 2 = 1 m. A speed of zero means the loop never runs.
            var timeDistanceToGo = interval * Speed;
            double distanceTravelled = 0;

            // One update can pass several waypoints, and the leftover distance carries on toward
            // the next one.
            while (distanceTravelled < timeDistanceToGo)
            {
                var distanceLeft = timeDistanceToGo - distanceTravelled;

                //find how far we need to go
                if (!Waypoints.TryPeek(out var waypoint))
                {
                    // If the queue runs out mid-step, the position stays at the last waypoint
                    // reached and the unused distance is dropped.
                    break;
                }

                // This raises HeadingChanged on every loop pass, even when the bearing is
                // unchanged.
                Heading = GeoMath.GetBearing(position, waypoint!);
                var distance = GeoMath.GetDistance(position, waypoint);

                //Are we at the waypoint?
                if (Math.Abs(distance.Meters) < distanceLeft)
                {
                    position = waypoint;
                    distanceTravelled += distance.Meters;

                    //go to next waypoint
                    Waypoints.TryDequeue(out waypoint);
                    RaiseWaypointReached(position);
                }
                else
                {
                    position = GeoMath.GetDestinationCoordinate(position, Heading, distanceLeft);
                    distanceTravelled += distanceLeft;
                }
            }

            return new Tuple<GnssPosition, double, double>(position, Speed, Heading);
        }

        /// <inheritdoc />
        public Task Reset(GnssPosition position)
        {
            // This does nothing, and any queued waypoints are kept.
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public event EventHandler<ValueChangedEventArgs<double>> HeadingChanged;

        /// <inheritdoc />
        public event EventHandler<ValueChangedEventArgs<double>> SpeedChanged;

        /// <inheritdoc />
        public double Heading
        {
            get => _heading;
            private set
            {
                var prev = _heading;
                _heading = value;
                // The event fires on every set, even when the value is unchanged.
                HeadingChanged?.Invoke(this, new ValueChangedEventArgs<double>(value, prev));
            }
        }

        /// <inheritdoc />
        public double Speed
        {
            get => _speed;
            set
            {
                var prev = _speed;
                _speed = value;
                SpeedChanged?.Invoke(this, new ValueChangedEventArgs<double>(value, prev));
            }
        }

        /// <summary>
        /// Removes all stored waypoints.
        /// </summary>
        public void DequeueAll()
        {
            // This also drains waypoints that are added while the loop is running.
            while (Waypoints.Count > 0)
            {
                Waypoints.TryDequeue(out var waypoint);
            }
        }

        /// <summary>
        /// Occurs when a waypoint is reached.
        /// </summary>
        public event EventHandler<WaypointReachedEventArgs> WaypointReached;

        private void RaiseWaypointReached(GnssPosition waypoint)
        {
            WaypointReached?.Invoke(this, new WaypointReachedEventArgs(waypoint));
        }

        /// <summary>
        /// The <see cref="EventArgs"/> to use when <see cref="WaypointReached"/> is raised.
        /// </summary>
        public class WaypointReachedEventArgs : EventArgs
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="WaypointReachedEventArgs"/> class.
            /// </summary>
            /// <param name="waypoint"></param>
            public WaypointReachedEventArgs(GnssPosition waypoint)
            {
                Waypoint = waypoint;
            }

            /// <summary>
            /// Gets the waypoint just reached.
            /// </summary>
            public GnssPosition Waypoint { get; }
        }
    }
}
