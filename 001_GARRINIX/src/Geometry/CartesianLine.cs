using System;

namespace GARRINIX.Geometry
{
    /// <summary>
    /// A straight line between two points in a flat X/Y plane.
    /// </summary>
    public class CartesianLine
    {
        private readonly Point2D _start;

        public CartesianLine(Point2D start, Point2D end)
        {
            _start = start;
            Dx = end.X - start.X;
            Dy = end.Y - start.Y;
        }

        /// <summary>
        /// The maths angle of the line from start to end: 0 points along +X (east) and the angle
        /// grows anticlockwise, in the range -180 to 180. For example, (0,0) to (0,-1) gives -90.
        /// </summary>
        public double AngleInDegrees => Math.Atan2(Dy, Dx) * 180 / Math.PI;

        /// <summary>
        /// End X minus start X.
        /// </summary>
        public double Dx { get; }

        /// <summary>
        /// End Y minus start Y.
        /// </summary>
        public double Dy { get; }

        /// <summary>
        /// The point halfway between start and end.
        /// </summary>
        public Point2D MidPoint => new Point2D(_start.X + Dx / 2, _start.Y + Dy / 2);

        /// <summary>
        /// The compass bearing from <paramref name="start" /> to <paramref name="end" />: 0 along +Y
        /// (north), 90 along +X (east), in the range 0 to 360.
        /// </summary>
        public static double GetBearing(Point2D start, Point2D end)
        {
            var bearing = 90 - new CartesianLine(start, end).AngleInDegrees;
            if (bearing < 0)
            {
                bearing += 360;
            }

            return bearing;
        }
    }
}
