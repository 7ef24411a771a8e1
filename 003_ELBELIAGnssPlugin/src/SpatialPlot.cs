/*
 * Represents a field plot as a range/row position together with a polygon outline in the first
 * ring of its geometry. The corner properties read fixed vertex indices of that ring, and
 * GetEdgeLine builds edge lines from those corners. GetBoundaryIncludingAdjacentAlley grows the
 * plot outline by the alley, using the field's AB line bearings and plot dimensions, and caches
 * the result. Equality and hashing combine the base position with Range and Row.
 */
using System;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using GARRINIX;
using GARRINIX.Geometry;
using GARRINIX.Positioning;

namespace ELBELIA.Gnss.Plugin
{
    public class SpatialPlot : PlotPosition
    {
        public SpatialPlot(Int32 range, Int32 row, Polygon2D geometry) : base(range, row)
        {
            Range = range;
            Row = row;
            Geometry = geometry;
        }

        public SpatialPlot(PlotPosition position, Polygon2D geometry) : base(position.Range, position.Row)
        {
            if (position == null)
            {
                throw new ArgumentNullException("position");
            }

            Range = position.Range;
            Row = position.Row;
            Geometry = geometry;
        }

        internal SpatialPlot(PlotKey plotKey, Polygon2D geometry) : base(plotKey.Range, plotKey.Row)
        {
            Geometry = geometry;
            Range = plotKey.Range;
            Row = plotKey.Row;
        }

        public Point2D BottomLeft
        {
            get
            {
                // Returns null when there is no geometry or no first ring; otherwise vertex 0 of
                // the first ring is the bottom-left corner.
                if (Geometry == null || Geometry.Rings.Count < 1 || Geometry.Rings[0] == null)
                {
                    return null;
                }

                return Geometry.Rings[0][0];
            }
        }

        public Point2D BottomRight
        {
            get
            {
                if (Geometry == null || Geometry.Rings.Count < 1 || Geometry.Rings[0] == null)
                {
                    return null;
                }

                // Vertex 1 is bottom-right; the four corner properties read ring vertices 0 to 3
                // in counter-clockwise order (BL, BR, TR, TL).
                return Geometry.Rings[0][1];
            }
        }

        public Polygon2D Geometry { get; }

        private PlotKey? _plotKey;

        /// <summary>
        /// Built from Range and Row on first access, with both other key parts set to 0, and reused
        /// after that.
        /// </summary>
        public PlotKey PlotKey => _plotKey ??= new PlotKey(Range, Row, 0, 0);

        public Int32 Range { get; set; }

        public Int32 Row { get; set; }

        public Point2D TopLeft
        {
            get
            {
                if (Geometry == null || Geometry.Rings.Count < 1 || Geometry.Rings[0] == null)
                {
                    return null;
                }

                return Geometry.Rings[0][3];
            }
        }

        public Point2D TopRight
        {
            get
            {
                if (Geometry == null || Geometry.Rings.Count < 1 || Geometry.Rings[0] == null)
                {
                    return null;
                }

                return Geometry.Rings[0][2];
            }
        }

        public override Boolean Equals(Object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // When the runtime types differ, only the PlotPosition equality is checked; Range and
            // Row are compared only between two SpatialPlot objects.
            if (obj.GetType() != GetType())
            {
                return obj is PlotPosition other && base.Equals(other);
            }

            return Equals((SpatialPlot) obj);
        }

        private Polygon2D _includingAlley;

        /// <summary>
        /// Computed once and cached, so calls after the first return the first result and ignore
        /// the field argument.
        /// </summary>
        public Polygon2D GetBoundaryIncludingAdjacentAlley(FieldCreator field)
        {
            if (_includingAlley != null)
            {
                return _includingAlley;
            }

            FieldABLine fieldTramlines = field.GetRegionFromPlot(this.Range, this.Row).ABLine;

            PlotDimension pd = field.PlotDimensions;

            var polygon2D = new System.Collections.Generic.List <Point2D>();
            // Starts half an alley below the plot's bottom-left corner and projects the other
            // corners along the tramline bearings. With Length 10 and AlleyLength 2, it starts 1
            // below the plot and runs 12 upward, so the top edge ends 1 beyond the plot's top.
            GnssPosition bottomLeft = GreatCircle.GetDestinationCoordinate(this.BottomLeft,
                fieldTramlines.TopToBottomBearing, pd.AlleyLength / 2.0);
            polygon2D.Add(bottomLeft);

            Point2D bottomRight = GreatCircle.GetDestinationCoordinate(bottomLeft,
                fieldTramlines.LeftToRightBearing, pd.Width);
            polygon2D.Add(bottomRight);

            Point2D topRight = GreatCircle.GetDestinationCoordinate(bottomRight,
                fieldTramlines.BottomToTopBearing, pd.Length + pd.AlleyLength);
            polygon2D.Add(topRight);

            Point2D topLeft = GreatCircle.GetDestinationCoordinate(bottomLeft,
                fieldTramlines.BottomToTopBearing, pd.Length + pd.AlleyLength);
            polygon2D.Add(topLeft);

            // Repeats the first point to close the ring.
            polygon2D.Add(bottomLeft);

            _includingAlley = new Polygon2D(polygon2D);

            return _includingAlley;
        }

        /// <summary>
        /// Each edge's endpoints are ordered so that Left, Top, Right, Bottom together go around
        /// the plot clockwise. Any other Edge value throws.
        /// </summary>
        public FieldLine GetEdgeLine(Edge edge)
        {
            switch (edge)
            {
                case Edge.Left:
                    return new FieldLine(this.BottomLeft, this.TopLeft);
                case Edge.Right:
                    return new FieldLine(this.TopRight, this.BottomRight);
                case Edge.Top:
                    return new FieldLine(this.TopLeft, this.TopRight);
                case Edge.Bottom:
                    return new FieldLine(this.BottomRight, this.BottomLeft);
                default:
                    throw new ArgumentOutOfRangeException(nameof(edge), edge, null);
            }
        }

        public override Int32 GetHashCode()
        {
            // Multiplication may overflow, and unchecked lets it wrap. Range and Row are mixed
            // into the hash because Equals compares them.
            unchecked
            {
                Int32 hashCode = base.GetHashCode();

                hashCode = (hashCode * 397) ^ Range;
                hashCode = (hashCode * 397) ^ Row;

                return hashCode;
            }
        }

        public override String ToString()
        {
            if (this.BottomLeft == null)
            {
                return String.Format("{0}, {1} (no coordinate)", this.Range, this.Row);
            }

            // Prints Y before X, each with six decimals, after range and row.
            return String.Format("{0}, {1} ({2:N6}, {3:N6})", Range, Row, this.BottomLeft.Y, this.BottomLeft.X);
        }

        protected bool Equals(SpatialPlot other)
        {
            return base.Equals(other) && Range == other.Range && Row == other.Row;
        }
    }
}
