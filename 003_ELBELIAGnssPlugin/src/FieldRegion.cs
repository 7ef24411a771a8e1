/*
 * Models a rectangular grid of plots on the ground, anchored at one corner by the AB line's PointA
 * and laid out along that line's bearings. CalculateExtents turns the plot dimensions and grid
 * size into four corner coordinates, plus a wider "trip" rectangle. It reruns whenever ABLine or
 * Size is assigned, so every point and plot query reads corners that match the current line and
 * size. Point queries use signed cross-track distances from the corner edges. Plot queries step
 * out from BottomLeft by whole plot pitches, one pitch being plot length plus alley length. Plot
 * positions are absolute, offset from StartPlot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using GARRINIX;
using GARRINIX.Geometry;

namespace ELBELIA.Gnss.Plugin
{
    public class FieldRegion
    {
        /// <summary>
        /// Tolerance in meters applied to each edge's cross-track distance, so points lying on an
        /// edge still count as inside.
        /// </summary>
        private const double RegionInclusionEpsilon = 0.0001;
        private FieldABLine _abLine;
        private MapSize _size;

        public FieldRegion(FieldABLine abLine, PlotDimension plotDimensions)
        {
            // Range and row numbering is 1-based, so the anchoring plot must be at least (1, 1).
            if (abLine.Range < 1 || abLine.Row < 1)
                throw new ArgumentException("AB line range and row must not be less than 1.");

            // StartPlot has no setter, so assigning a new ABLine later moves the corners but keeps
            // the same plot numbering.
            StartPlot = new PlotPosition(abLine.Range, abLine.Row);
            PlotDimensions = plotDimensions;
            // Size and PlotDimensions must be set before ABLine, because the ABLine setter runs
            // CalculateExtents, which reads both.
            _size = new MapSize(abLine.RangesDeep, abLine.RowsWide);
            ABLine = abLine;

            CalculateExtents();
        }

        public FieldABLine ABLine
        {
            get { return _abLine; }
            set
            {
                // Every new line recomputes all corners, the trip corners, Width, Height and both
                // polygons.
                _abLine = value;
                CalculateExtents();
            }
        }

        public Point2D BottomLeft { get; private set; }
        public Point2D BottomRight { get; private set; }
        public Polygon2D Bounds { get; private set; }
        /// <summary>
        /// CalculateExtents overwrites Height and Width on each run, so values set from outside
        /// last only until the next ABLine or Size change.
        /// </summary>
        public double Height { get; set; }
        public PlotDimension PlotDimensions { get; }

        public MapSize Size
        {
            get { return _size; }
            set
            {
                // Resizing keeps the anchor corner at PointA and regrows the other corners from
                // it.
                _size = value;
                CalculateExtents();
            }
        }

        public PlotPosition StartPlot { get; }
        public Point2D TopLeft { get; private set; }
        public Point2D TopRight { get; private set; }
        public Point2D TripBottomLeft { get; private set; }
        public Point2D TripBottomRight { get; private set; }
        public Polygon2D TripBounds { get; private set; }
        public Point2D TripTopLeft { get; private set; }
        public Point2D TripTopRight { get; private set; }
        public double Width { get; set; }

        /// <summary>
        /// Works purely on plot numbers and needs no geometry. Example: StartPlot (3, 2) with 10
        /// ranges deep accepts range 12 (diff 9) but rejects range 13 (diff 10).
        /// </summary>
        public bool ContainsPlot(int range, int row)
        {
            var rangeDiff = range - StartPlot.Range;
            var rowDiff = row - StartPlot.Row;
            return rangeDiff >= 0 && rangeDiff < Size.RangesDeep && rowDiff >= 0 && rowDiff < Size.RowsWide;
        }

        /// <summary>
        /// The bottom and top edges both run left to right, and the left and right edges both run
        /// bottom to top. A point between two parallel edges therefore has cross-track distances of
        /// opposite sign, which is what the four comparisons require, each within
        /// RegionInclusionEpsilon.
        /// </summary>
        public bool ContainsPoint(Point2D point)
        {
            var bottomCte = GreatCircle.GetCrossTrackError(BottomLeft, BottomRight, point).Meters;
            var topCte = GreatCircle.GetCrossTrackError(TopLeft, TopRight, point).Meters;
            var leftCte = GreatCircle.GetCrossTrackError(BottomLeft, TopLeft, point).Meters;
            var rightCte = GreatCircle.GetCrossTrackError(BottomRight, TopRight, point).Meters;
            var containsPoint = bottomCte < RegionInclusionEpsilon && topCte > -RegionInclusionEpsilon && leftCte > -RegionInclusionEpsilon &&
                                rightCte < RegionInclusionEpsilon;

            return containsPoint;
        }

        /// <summary>
        /// Same edge test as ContainsPoint, but against the trip corners, which extend the region
        /// sideways by the trip margin.
        /// </summary>
        public bool ContainsTripPoint(Point2D point)
        {
            var bottomCte = GreatCircle.GetCrossTrackError(TripBottomLeft, TripBottomRight, point).Meters;
            var topCte = GreatCircle.GetCrossTrackError(TripTopLeft, TripTopRight, point).Meters;
            var leftCte = GreatCircle.GetCrossTrackError(TripBottomLeft, TripTopLeft, point).Meters;
            var rightCte = GreatCircle.GetCrossTrackError(TripBottomRight, TripTopRight, point).Meters;
            return (
                bottomCte < RegionInclusionEpsilon && topCte > -RegionInclusionEpsilon && leftCte > -RegionInclusionEpsilon &&
                rightCte < RegionInclusionEpsilon
            );
        }

        /// <summary>
        /// Always returns a plot inside the grid: the distances are floored to 0-based indices and
        /// then clamped, so points outside the region map to the nearest edge plot.
        /// </summary>
        public PlotPosition GetNearestPlotFromPoint(Point2D point)
        {
            var crossTrackDistance = GreatCircle.GetCrossTrackError(BottomLeft, TopLeft, point).Meters;//本质上是向左偏移距离求得行.
            // The bottom edge is traversed right to left here, which flips the sign of its
            // cross-track distance so that points above the bottom edge give positive along-track
            // values.
            var alongTrackDistance = GreatCircle.GetCrossTrackError(BottomRight, BottomLeft, point).Meters;//本质是向上偏移的距离求得第几个plot

            // Example: plot width 3, length 5, alley 1 (pitch 6). A point 7.5 m from the left edge
            // gives row floor(2.5) = 2, and 13 m up gives range floor(13 / 6) = 2, so the result
            // is StartPlot + (2, 2).
            var row = (int) Math.Floor(crossTrackDistance / PlotDimensions.Width);
            var range = (int) Math.Floor(alongTrackDistance / (PlotDimensions.Length + PlotDimensions.AlleyLength));

            if (row < 0) row = 0;
            if (range < 0) range = 0;
            if (row >= Size.RowsWide) row = Size.RowsWide - 1;
            if (range >= Size.RangesDeep) range = Size.RangesDeep - 1;

            return new PlotPosition(StartPlot.Range + range, StartPlot.Row + row);
        }

        /// <summary>
        /// Unlike GetNearestPlotFromPoint, this applies no clamping to Size. Points inside an alley
        /// return null. Indices are 1-based from Ceiling, hence the -1 in the result.
        /// </summary>
        public PlotPosition GetPlotFromPoint(Point2D point)
        {
            var crossTrackDistance = GreatCircle.GetCrossTrackError(BottomLeft, TopLeft, point).Meters;
            var alongTrackDistance = GreatCircle.GetCrossTrackError(BottomRight, BottomLeft, point).Meters;

            var row = (int) Math.Ceiling(crossTrackDistance / PlotDimensions.Width);
            var range = alongTrackDistance / (PlotDimensions.Length + PlotDimensions.AlleyLength);
            var rangeCeiling = (int) Math.Ceiling(range);
            // The offset is the distance into the current pitch. Example with pitch 6 and alley 1:
            // 13 m gives range 2.167, ceiling 3 and offset 1.0. That lies between 0.5 (half an
            // alley) and 5.5 (half an alley plus the plot length), so the point is in range index
            // 2. At 12.3 m the offset is 0.3 and the result is null.
            var offset = (range - (rangeCeiling - 1)) * (PlotDimensions.Length + PlotDimensions.AlleyLength);
            if (offset < PlotDimensions.AlleyLength / 2)
                return null;
            if (offset > PlotDimensions.AlleyLength / 2 + PlotDimensions.Length)
                return null;

            return new PlotPosition(rangeCeiling + StartPlot.Range - 1, row + StartPlot.Row - 1);
        }

        /// <summary>
        /// Returns a closed five-point ring (start, right, right-up, up, start) for one plot. It is
        /// placed half an alley above the start of its pitch, the same as GetSpatialPlot. Example:
        /// rangeOffset 2, length 5, alley 1 moves up 12 + 0.5 = 12.5 m before moving right by the
        /// row offset.
        /// </summary>
        public IList<Point2D> GetRingForPlot(int range, int row)
        {
            var rangeOffset = range - StartPlot.Range;
            var rowOffset = row - StartPlot.Row;
            var width = PlotDimensions.Width * rowOffset;
            var length = (PlotDimensions.Length + PlotDimensions.AlleyLength) * rangeOffset;//本质是planeA 向上偏移 长度*当前行index.加上0.5个amass
            length += PlotDimensions.AlleyLength / 2;
            var startingPointLongitude = BottomLeft.X;
            var startingPointLatitude = BottomLeft.Y;
            // Moves are skipped for non-positive distances, so negative offsets leave the start at
            // BottomLeft on that axis instead of moving backwards.
            if (length > 0)
            {
                Point2D point = GreatCircle.GetDestinationCoordinate(new Point2D(startingPointLongitude, startingPointLatitude),
                    ABLine.BottomToTopBearing, length);
                startingPointLongitude = point.X;
                startingPointLatitude = point.Y;
                // Only for rowOffset 1: a latitude within 1e-10 degrees of BottomLeft.Y is snapped
                // back to it exactly.
                if (rowOffset == 1 && Math.Abs(startingPointLatitude - BottomLeft.Y) < 1e-10) //for first check the starting point
                    startingPointLatitude = BottomLeft.Y;
            }
            if (width > 0)
            {
                Point2D point = GreatCircle.GetDestinationCoordinate(new Point2D(startingPointLongitude, startingPointLatitude),
                    ABLine.LeftToRightBearing, width);
                startingPointLongitude = point.X;
                startingPointLatitude = point.Y;
            }
            var points = new List<Point2D>();
            var startingPoint = new Point2D(startingPointLongitude, startingPointLatitude);
            points.Add(startingPoint);
            // The right and up corners are each projected from a single point, so the ring's sides
            // follow the AB line's bearings rather than the region edges.
            var rightPoint = GreatCircle.GetDestinationCoordinate(startingPoint, ABLine.LeftToRightBearing, PlotDimensions.Width);
            points.Add(rightPoint);
            var rightUpPoint = GreatCircle.GetDestinationCoordinate(rightPoint, ABLine.BottomToTopBearing, PlotDimensions.Length);
            points.Add(rightUpPoint);
            var upPoint = GreatCircle.GetDestinationCoordinate(startingPoint, ABLine.BottomToTopBearing, PlotDimensions.Length);
            points.Add(upPoint);
            points.Add(startingPoint);
            return points;
        }

        /// <summary>
        /// Builds the plot polygon from the region's bottom-left corner. The up offset adds half an
        /// alley, matching GetRingForPlot. Example: rangeOffset 2, length 5, alley 1 gives 10 + 2.5 =
        /// 12.5 m.
        /// </summary>
        public SpatialPlot GetSpatialPlot(PlotPosition plot)
        {
            // Each corner is projected independently from BottomLeft: first up, then right. The
            // top corners sit exactly one plot length above the bottom corners. Example: with
            // rangeOffset 2, length 5 and alley 1, the bottom is 12.5 m up and the top is 17.5 m
            // up.
            var rangeOffset = plot.Range - StartPlot.Range;
            var rowOffset = plot.Row - StartPlot.Row;

            var bottomLeft = GreatCircle.GetDestinationCoordinate(
                    GreatCircle.GetDestinationCoordinate(BottomLeft, ABLine.BottomToTopBearing,
                        rangeOffset * PlotDimensions.Length + (rangeOffset + 0.5) * PlotDimensions.AlleyLength),
                    ABLine.LeftToRightBearing,
                    rowOffset * PlotDimensions.Width);
            var bottomRight = GreatCircle.GetDestinationCoordinate(
                    GreatCircle.GetDestinationCoordinate(BottomLeft, ABLine.BottomToTopBearing,
                        rangeOffset * PlotDimensions.Length + (rangeOffset + 0.5) * PlotDimensions.AlleyLength),
                    ABLine.LeftToRightBearing,
                    (rowOffset + 1) * PlotDimensions.Width);
            var topRight = GreatCircle.GetDestinationCoordinate(
                    GreatCircle.GetDestinationCoordinate(BottomLeft, ABLine.BottomToTopBearing,
                        (rangeOffset + 1) * PlotDimensions.Length + (rangeOffset + 0.5) * PlotDimensions.AlleyLength),
                    ABLine.LeftToRightBearing,
                    (rowOffset + 1) * PlotDimensions.Width);
            var topLeft = GreatCircle.GetDestinationCoordinate(
                    GreatCircle.GetDestinationCoordinate(BottomLeft, ABLine.BottomToTopBearing,
                        (rangeOffset + 1) * PlotDimensions.Length + (rangeOffset + 0.5) * PlotDimensions.AlleyLength),
                    ABLine.LeftToRightBearing,
                    rowOffset * PlotDimensions.Width);

            var polygon = new Polygon2D(new Point2D[] {bottomLeft, bottomRight, topRight, topLeft, bottomLeft});

            return new SpatialPlot(plot, polygon);
        }

        /// <summary>
        /// Null when the point falls in an alley, following GetPlotFromPoint.
        /// </summary>
        public SpatialPlot GetSpatialPlot(Point2D position)
        {
            var plot = GetPlotFromPoint(position);
            return plot != null ? GetSpatialPlot(plot) : null;
        }

        /// <summary>
        /// Applies the four-edge cross-track test from ContainsPoint to the corners of this one
        /// plot's polygon, with the same tolerance.
        /// </summary>
        public bool PlotContainsPoint(PlotPosition plot, Point2D point)
        {
            var spatialPlot = GetSpatialPlot(plot);
            if (spatialPlot == null)
                return false;

            var bottomCte = GreatCircle.GetCrossTrackError(spatialPlot.BottomLeft, spatialPlot.BottomRight, point).Meters;
            var topCte = GreatCircle.GetCrossTrackError(spatialPlot.TopLeft, spatialPlot.TopRight, point).Meters;
            var leftCte = GreatCircle.GetCrossTrackError(spatialPlot.BottomLeft, spatialPlot.TopLeft, point).Meters;
            var rightCte = GreatCircle.GetCrossTrackError(spatialPlot.BottomRight, spatialPlot.TopRight, point).Meters;
            return bottomCte < RegionInclusionEpsilon && topCte > -RegionInclusionEpsilon && leftCte > -RegionInclusionEpsilon &&
                   rightCte < RegionInclusionEpsilon;
        }

        /// <summary>
        /// Example: 10 ranges deep with length 5 and alley 1 gives a height of 60 m, and 4 rows
        /// wide with width 3 gives a width of 12 m.
        /// </summary>
        private void CalculateExtents()
        {
            var height = (PlotDimensions.Length + PlotDimensions.AlleyLength) * Size.RangesDeep;
            var width = PlotDimensions.Width * Size.RowsWide;
            // PointA becomes the corner named first in the orientation, and the other three are
            // projected from it. Orientations with the same starting corner share a case, whatever
            // the direction of the line. An orientation outside these cases leaves the previous
            // corners in place.
            switch (ABLine.Orientation)
            {
                case ABLineOrientation.BottomLeftToTopLeft:
                case ABLineOrientation.BottomLeftToBottomRight:
                    BottomLeft = ABLine.PointA;
                    BottomRight = GreatCircle.GetDestinationCoordinate(BottomLeft, ABLine.LeftToRightBearing, width);
                    TopRight = GreatCircle.GetDestinationCoordinate(BottomRight, ABLine.BottomToTopBearing, height);
                    TopLeft = GreatCircle.GetDestinationCoordinate(BottomLeft, ABLine.BottomToTopBearing, height);
                    break;

                case ABLineOrientation.BottomRightToTopRight:
                case ABLineOrientation.BottomRightToBottomLeft:
                    BottomRight = ABLine.PointA;
                    BottomLeft = GreatCircle.GetDestinationCoordinate(BottomRight, ABLine.RightToLeftBearing, width);
                    TopRight = GreatCircle.GetDestinationCoordinate(BottomRight, ABLine.BottomToTopBearing, height);
                    TopLeft = GreatCircle.GetDestinationCoordinate(BottomLeft, ABLine.BottomToTopBearing, height);
                    break;

                case ABLineOrientation.TopLeftToBottomLeft:
                case ABLineOrientation.TopLeftToTopRight:
                    TopLeft = ABLine.PointA;
                    TopRight = GreatCircle.GetDestinationCoordinate(TopLeft, ABLine.LeftToRightBearing, width);
                    BottomRight = GreatCircle.GetDestinationCoordinate(TopRight, ABLine.TopToBottomBearing, height);
                    BottomLeft = GreatCircle.GetDestinationCoordinate(TopLeft, ABLine.TopToBottomBearing, height);
                    break;

                case ABLineOrientation.TopRightToTopLeft:
                case ABLineOrientation.TopRightToBottomRight:
                    TopRight = ABLine.PointA;
                    BottomRight = GreatCircle.GetDestinationCoordinate(TopRight, ABLine.TopToBottomBearing, height);
                    BottomLeft = GreatCircle.GetDestinationCoordinate(BottomRight, ABLine.RightToLeftBearing, width);
                    TopLeft = GreatCircle.GetDestinationCoordinate(TopRight, ABLine.RightToLeftBearing, width);
                    break;
            }

            // The trip rectangle is widened only to the left and right, by half a plot width with
            // a floor of 0.5 m. For example, width 3 gives 1.5 m and width 0.6 gives 0.5 m. Top
            // and bottom are not extended.
            var tripMargin = Math.Max(PlotDimensions.Width / 2, 0.5);
            TripBottomLeft = GreatCircle.GetDestinationCoordinate(BottomLeft, ABLine.RightToLeftBearing, tripMargin);
            TripBottomRight = GreatCircle.GetDestinationCoordinate(BottomRight, ABLine.LeftToRightBearing, tripMargin);
            TripTopLeft = GreatCircle.GetDestinationCoordinate(TopLeft, ABLine.RightToLeftBearing, tripMargin);
            TripTopRight = GreatCircle.GetDestinationCoordinate(TopRight, ABLine.LeftToRightBearing, tripMargin);

            Height = height;
            Width = width;

            // Both polygons repeat the first corner at the end to close the ring.
            Bounds = new Polygon2D(new[] {BottomLeft, BottomRight, TopRight, TopLeft, BottomLeft});
            TripBounds = new Polygon2D(new[] {TripBottomLeft, TripBottomRight, TripTopRight, TripTopLeft, TripBottomLeft});
        }
    }
}
