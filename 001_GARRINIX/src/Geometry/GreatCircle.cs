using System;
using GARRINIX.Positioning;
using GARRINIX.Units;

namespace GARRINIX.Geometry
{
    /// <summary>
    /// Distances, bearings and destinations on a spherical earth. Points are geographic: X is the
    /// longitude and Y the latitude in decimal degrees; bearings are compass degrees (0 north, 90
    /// east) and distances are metres.
    /// </summary>
    public static class GreatCircle
    {
        /// <summary>
        /// Mean earth radius in metres.
        /// </summary>
        public const double EarthRadius = 6371000;

        /// <summary>
        /// Tells whether two bearings differ by no more than <paramref name="tolerance" /> degrees,
        /// across north: 350 and 10 differ by 20.
        /// </summary>
        public static bool AreWithinTolerance(double bearing1, double bearing2, double tolerance)
        {
            var difference = Math.Abs(bearing1 - bearing2) % 360;
            if (difference > 180)
            {
                difference = 360 - difference;
            }

            return difference <= tolerance;
        }

        /// <summary>
        /// The initial bearing of the great circle from <paramref name="start" /> to
        /// <paramref name="end" />, 0 to 360.
        /// </summary>
        public static double GetBearing(Point2D start, Point2D end)
        {
            var lat1 = ToRadians(start.Y);
            var lat2 = ToRadians(end.Y);
            var deltaLon = ToRadians(end.X - start.X);

            var y = Math.Sin(deltaLon) * Math.Cos(lat2);
            var x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(deltaLon);

            return (ToDegrees(Math.Atan2(y, x)) + 360) % 360;
        }

        /// <summary>
        /// The signed distance of <paramref name="point" /> from the great circle through
        /// <paramref name="start" /> and <paramref name="end" />: positive to the right of the
        /// direction of travel, negative to the left.
        /// </summary>
        public static GeoDistance GetCrossTrackError(Point2D start, Point2D end, Point2D point)
        {
            var angularDistance = GetDistance(start, point).Meters / EarthRadius;
            var bearingToPoint = ToRadians(GetBearing(start, point));
            var bearingOfTrack = ToRadians(GetBearing(start, end));

            var crossTrack = Math.Asin(Math.Sin(angularDistance) * Math.Sin(bearingToPoint - bearingOfTrack));
            return new GeoDistance(crossTrack * EarthRadius);
        }

        /// <summary>
        /// The point reached from <paramref name="start" /> after <paramref name="distance" />
        /// metres along <paramref name="bearing" />. Only the latitude and longitude are set on the
        /// result.
        /// </summary>
        public static GnssPosition GetDestinationCoordinate(this Point2D start, double bearing, double distance)
        {
            var angularDistance = distance / EarthRadius;
            var heading = ToRadians(bearing);
            var lat1 = ToRadians(start.Y);
            var lon1 = ToRadians(start.X);

            var lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(angularDistance)
                                 + Math.Cos(lat1) * Math.Sin(angularDistance) * Math.Cos(heading));
            var lon2 = lon1 + Math.Atan2(Math.Sin(heading) * Math.Sin(angularDistance) * Math.Cos(lat1),
                           Math.Cos(angularDistance) - Math.Sin(lat1) * Math.Sin(lat2));

            // Longitude is brought back into -180 to 180 after crossing the antimeridian.
            var longitude = (ToDegrees(lon2) + 540) % 360 - 180;
            return new GnssPosition(ToDegrees(lat2), longitude);
        }

        /// <summary>
        /// The great-circle (haversine) distance between two points.
        /// </summary>
        public static GeoDistance GetDistance(Point2D start, Point2D end)
        {
            var lat1 = ToRadians(start.Y);
            var lat2 = ToRadians(end.Y);
            var deltaLat = lat2 - lat1;
            var deltaLon = ToRadians(end.X - start.X);

            var a = Math.Sin(deltaLat / 2) * Math.Sin(deltaLat / 2)
                    + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(deltaLon / 2) * Math.Sin(deltaLon / 2);
            var c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));

            return new GeoDistance(EarthRadius * c);
        }

        private static double ToDegrees(double radians)
        {
            return radians * 180 / Math.PI;
        }

        private static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180;
        }
    }
}
