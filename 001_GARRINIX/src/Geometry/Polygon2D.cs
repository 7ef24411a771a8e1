using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GARRINIX.Geometry
{
    /// <summary>
    /// A polygon in the plane: an outer ring followed by any inner rings (holes). For geographic
    /// polygons X is the longitude and Y the latitude. A ring is closed when its last point
    /// repeats its first.
    /// </summary>
    public class Polygon2D : IGeometry
    {
        public Polygon2D(IEnumerable<Point2D> outerRing)
        {
            Rings = new List<List<Point2D>> { outerRing.ToList() };
        }

        public Polygon2D(IEnumerable<IEnumerable<Point2D>> rings)
        {
            Rings = rings.Select(r => r.ToList()).ToList();
        }

        public virtual GeometryType GeometryType => GeometryType.Polygon2D;

        /// <summary>
        /// The outer ring first, then the holes.
        /// </summary>
        public List<List<Point2D>> Rings { get; }

        /// <summary>
        /// Tells whether <paramref name="point" /> lies inside the outer ring and outside every
        /// hole (even-odd ray casting in the X/Y plane, which is exact enough over a field).
        /// </summary>
        public bool Contains(Point2D point)
        {
            if (point == null || Rings.Count == 0 || !RingContains(Rings[0], point))
                return false;

            return !Rings.Skip(1).Any(hole => RingContains(hole, point));
        }

        /// <summary>
        /// Tells whether every vertex of <paramref name="geometry" /> lies inside this polygon.
        /// </summary>
        public bool Contains(IGeometry geometry)
        {
            return geometry switch
            {
                Point2D point => Contains(point),
                Polyline2D line => line.Points.Count > 0 && line.Points.All(Contains),
                Polygon2D polygon => polygon.Rings.Count > 0 && polygon.Rings[0].All(Contains),
                _ => false
            };
        }

        /// <summary>
        /// Well-known binary, little-endian: byte order 1, type 3 (Polygon), ring count, then each
        /// ring's point count and X/Y pairs.
        /// </summary>
        public virtual byte[] ToWkb()
        {
            var wkb = new byte[9 + Rings.Sum(r => 4 + r.Count * 16)];
            wkb[0] = 1;
            BinaryPrimitives.WriteUInt32LittleEndian(wkb.AsSpan(1), 3);
            BinaryPrimitives.WriteUInt32LittleEndian(wkb.AsSpan(5), (uint)Rings.Count);
            var offset = 9;
            foreach (var ring in Rings)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(wkb.AsSpan(offset), (uint)ring.Count);
                offset += 4;
                foreach (var point in ring)
                {
                    BinaryPrimitives.WriteDoubleLittleEndian(wkb.AsSpan(offset), point.X);
                    BinaryPrimitives.WriteDoubleLittleEndian(wkb.AsSpan(offset + 8), point.Y);
                    offset += 16;
                }
            }

            return wkb;
        }

        /// <summary>
        /// Well-known text, e.g. "POLYGON ((0 0, 1 0, 1 1, 0 0))".
        /// </summary>
        public virtual string ToWKt()
        {
            var rings = Rings.Select(r => "(" + string.Join(", ",
                r.Select(p => string.Format(CultureInfo.InvariantCulture, "{0} {1}", p.X, p.Y))) + ")");
            return "POLYGON (" + string.Join(", ", rings) + ")";
        }

        private static bool RingContains(IList<Point2D> ring, Point2D point)
        {
            var inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                var a = ring[i];
                var b = ring[j];
                if ((a.Y > point.Y) != (b.Y > point.Y) &&
                    point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                {
                    inside = !inside;
                }
            }

            return inside;
        }
    }
}
