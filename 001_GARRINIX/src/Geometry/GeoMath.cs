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
    }
}
