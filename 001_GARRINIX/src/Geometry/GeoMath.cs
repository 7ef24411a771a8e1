using GARRINIX.Positioning;
using GARRINIX.Units;

namespace GARRINIX.Geometry
{
    /// <summary>
    /// The library's geodesy under its newer name: the great-circle distances, bearings and
    /// destinations of <see cref="GreatCircle" />, plus the forms the plugins call. Points are
    /// geographic (X longitude, Y latitude, decimal degrees), bearings compass degrees, distances
    /// metres.
    /// </summary>
    public static class GeoMath
    {
        /// <inheritdoc cref="GreatCircle.AreWithinTolerance" />
        public static bool AreWithinTolerance(double bearing1, double bearing2, double tolerance) =>
            GreatCircle.AreWithinTolerance(bearing1, bearing2, tolerance);

        /// <summary>
        /// Turns a compass bearing (0 north, clockwise) into a cartesian angle (0 east,
        /// counter-clockwise), 0 to 360: bearing 0 gives 90, bearing 90 gives 0.
        /// </summary>
        public static double BearingToCartesianAngle(double bearing) => ((90 - bearing) % 360 + 360) % 360;

        /// <inheritdoc cref="GreatCircle.GetBearing" />
        public static double GetBearing(Point2D start, Point2D end) => GreatCircle.GetBearing(start, end);

        /// <inheritdoc cref="GreatCircle.GetCrossTrackError" />
        public static GeoDistance GetCrossTrackError(Point2D start, Point2D end, Point2D point) =>
            GreatCircle.GetCrossTrackError(start, end, point);

        /// <summary>
        /// The point reached from <paramref name="start" /> after <paramref name="distance" />
        /// metres along <paramref name="bearing" />, as a position holding only its latitude and
        /// longitude (callers set time, speed and heading themselves).
        /// </summary>
        public static GnssPosition GetDestinationCoordinate(Point2D start, double bearing, double distance) =>
            GreatCircle.GetDestinationCoordinate(start, bearing, distance);

        /// <inheritdoc cref="GreatCircle.GetDistance" />
        public static GeoDistance GetDistance(Point2D start, Point2D end) => GreatCircle.GetDistance(start, end);

        /// <summary>
        /// Where the line through <paramref name="p1" /> and <paramref name="p2" /> meets the line through
        /// <paramref name="p3" /> and <paramref name="p4" /> (the coordinates taken as plane coordinates, as over
        /// a field's few metres), or null when they are parallel. <paramref name="linesIntersect" /> tells whether
        /// the lines meet, <paramref name="segmentsIntersect" /> whether the point lies on both segments.
        /// </summary>
        public static Point2D? FindIntersection(Point2D p1, Point2D p2, Point2D p3, Point2D p4, out bool linesIntersect,
            out bool segmentsIntersect)
        {
            var dx12 = p2.X - p1.X;
            var dy12 = p2.Y - p1.Y;
            var dx34 = p4.X - p3.X;
            var dy34 = p4.Y - p3.Y;
            var denominator = dy12 * dx34 - dx12 * dy34;
            var t1 = ((p1.X - p3.X) * dy34 + (p3.Y - p1.Y) * dx34) / denominator;
            if (double.IsInfinity(t1) || double.IsNaN(t1))
            {
                linesIntersect = false;
                segmentsIntersect = false;
                return null;
            }

            linesIntersect = true;
            var t2 = ((p3.X - p1.X) * dy12 + (p1.Y - p3.Y) * dx12) / -denominator;
            segmentsIntersect = t1 >= 0d && t1 <= 1d && t2 >= 0d && t2 <= 1d;
            return new Point2D(p1.X + dx12 * t1, p1.Y + dy12 * t1);
        }
    }
}
