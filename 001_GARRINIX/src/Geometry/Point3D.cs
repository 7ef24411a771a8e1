using System;
using System.Buffers.Binary;
using System.Globalization;

namespace GARRINIX.Geometry
{
    /// <summary>
    /// A <see cref="Point2D" /> with a height Z.
    /// </summary>
    public class Point3D : Point2D
    {
        public Point3D(double x, double y, double z)
            : base(x, y)
        {
            Z = z;
        }

        public override GeometryType GeometryType => GeometryType.Point3D;

        public double Z { get; set; }

        /// <summary>
        /// Well-known binary, little-endian: byte order 1, type 1001 (Point Z), then X, Y and Z.
        /// </summary>
        public override byte[] ToWkb()
        {
            var wkb = new byte[29];
            wkb[0] = 1;
            BinaryPrimitives.WriteUInt32LittleEndian(wkb.AsSpan(1), 1001);
            BinaryPrimitives.WriteDoubleLittleEndian(wkb.AsSpan(5), X);
            BinaryPrimitives.WriteDoubleLittleEndian(wkb.AsSpan(13), Y);
            BinaryPrimitives.WriteDoubleLittleEndian(wkb.AsSpan(21), Z);
            return wkb;
        }

        /// <summary>
        /// Well-known text, e.g. "POINT Z (-111.8118 41.7513 2000)".
        /// </summary>
        public override string ToWKt()
        {
            return string.Format(CultureInfo.InvariantCulture, "POINT Z ({0} {1} {2})", X, Y, Z);
        }
    }
}
