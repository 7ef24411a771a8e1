using System;
using System.Buffers.Binary;
using System.Globalization;
using GARRINIX.Units;

namespace GARRINIX.Geometry
{
    /// <summary>
    /// A point in the plane. For geographic points X is the longitude and Y the latitude, in
    /// decimal degrees; the distance methods read them that way.
    /// </summary>
    public class Point2D : IGeometry
    {
        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public virtual GeometryType GeometryType => GeometryType.Point2D;

        public double X { get; set; }

        public double Y { get; set; }

        /// <summary>
        /// Adds the coordinates, as for summing vectors.
        /// </summary>
        public static Point2D operator +(Point2D left, Point2D right) => new(left.X + right.X, left.Y + right.Y);

        /// <summary>
        /// Divides both coordinates, as for the mean of summed vectors.
        /// </summary>
        public static Point2D operator /(Point2D point, double divisor) => new(point.X / divisor, point.Y / divisor);

        /// <summary>
        /// Subtracts the coordinates, giving the vector from <paramref name="right" /> to <paramref name="left" />.
        /// </summary>
        public static Point2D operator -(Point2D left, Point2D right) => new(left.X - right.X, left.Y - right.Y);

        /// <summary>
        /// The length of the point taken as a vector from the origin, in its own units.
        /// </summary>
        public double Magnitude => Math.Sqrt((X * X) + (Y * Y));

        /// <summary>
        /// The great-circle distance to <paramref name="other" />.
        /// </summary>
        public GeoDistance DistanceTo(Point2D other)
        {
            return GreatCircle.GetDistance(this, other);
        }

        /// <summary>
        /// Well-known binary, little-endian: byte order 1, type 1 (Point), then X and Y.
        /// </summary>
        public virtual byte[] ToWkb()
        {
            var wkb = new byte[21];
            wkb[0] = 1;
            BinaryPrimitives.WriteUInt32LittleEndian(wkb.AsSpan(1), 1);
            BinaryPrimitives.WriteDoubleLittleEndian(wkb.AsSpan(5), X);
            BinaryPrimitives.WriteDoubleLittleEndian(wkb.AsSpan(13), Y);
            return wkb;
        }

        /// <summary>
        /// Well-known text, e.g. "POINT (-111.8118 41.7513)".
        /// </summary>
        public virtual string ToWKt()
        {
            return string.Format(CultureInfo.InvariantCulture, "POINT ({0} {1})", X, Y);
        }
    }
}
