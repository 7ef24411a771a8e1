using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GARRINIX.Geometry
{
    /// <summary>
    /// An open line through a list of points (a driven track, a plot edge). For geographic lines X
    /// is the longitude and Y the latitude.
    /// </summary>
    public class Polyline2D : IGeometry
    {
        public Polyline2D(IEnumerable<Point2D> points)
        {
            Points = points.ToList();
        }

        public virtual GeometryType GeometryType => GeometryType.Line2D;

        /// <summary>
        /// The vertices in order; the list may be extended or cleared in place.
        /// </summary>
        public List<Point2D> Points { get; }

        /// <summary>
        /// Well-known binary, little-endian: byte order 1, type 2 (LineString), point count, then
        /// the X/Y pairs.
        /// </summary>
        public virtual byte[] ToWkb()
        {
            var wkb = new byte[9 + Points.Count * 16];
            wkb[0] = 1;
            BinaryPrimitives.WriteUInt32LittleEndian(wkb.AsSpan(1), 2);
            BinaryPrimitives.WriteUInt32LittleEndian(wkb.AsSpan(5), (uint)Points.Count);
            for (var i = 0; i < Points.Count; i++)
            {
                BinaryPrimitives.WriteDoubleLittleEndian(wkb.AsSpan(9 + i * 16), Points[i].X);
                BinaryPrimitives.WriteDoubleLittleEndian(wkb.AsSpan(17 + i * 16), Points[i].Y);
            }

            return wkb;
        }

        /// <summary>
        /// Well-known text, e.g. "LINESTRING (0 0, 1 1)".
        /// </summary>
        public virtual string ToWKt()
        {
            return "LINESTRING (" + string.Join(", ",
                Points.Select(p => string.Format(CultureInfo.InvariantCulture, "{0} {1}", p.X, p.Y))) + ")";
        }
    }
}
