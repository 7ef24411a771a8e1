// Stands in for the host's FieldCreator (ELBELIA.Alta.Gnss), built over the plugin's own FieldRegion, SpatialPlot and
// PlotDimension: the host stand-in cannot see those types, so this one lives with them.
using ELBELIA.Alta.Map;
using ELBELIA.Gnss.Plugin;
using GARRINIX.Geometry;
using GARRINIX.Units;

namespace ELBELIA.Alta.Gnss
{
    /// <summary>
    /// The spatial layout of a map's plots: one <see cref="FieldRegion" /> per AB line (a stacked
    /// layout stores one line per stack), and the plot, region and bounds look-ups over all of them.
    /// </summary>
    public class FieldCreator
    {
        public FieldCreator(MapSize mapSize, PlotDimension plotDimensions, StackedPlotInfo stackedPlotInfo, FieldABLine[] abLines)
        {
            MapSize = mapSize ?? throw new ArgumentNullException(nameof(mapSize));
            PlotDimensions = plotDimensions;
            StackedPlotInfo = stackedPlotInfo;
            UpdateAbLines(abLines);
        }

        /// <summary>
        /// A layout without stacked plots.
        /// </summary>
        public FieldCreator(MapSize mapSize, PlotDimension plotDimensions, FieldABLine[] abLines)
            : this(mapSize, plotDimensions, default, abLines)
        {
        }

        public MapSize MapSize { get; }

        public PlotDimension PlotDimensions { get; }

        public StackedPlotInfo StackedPlotInfo { get; }

        /// <summary>
        /// The lines the regions were built from, in the order given.
        /// </summary>
        public FieldABLine[] FieldABLines { get; private set; } = Array.Empty<FieldABLine>();

        /// <summary>
        /// One region per AB line, in the order of <see cref="FieldABLines" />.
        /// </summary>
        public FieldRegion[] Regions { get; private set; } = Array.Empty<FieldRegion>();

        /// <summary>
        /// The region holding the lowest range (and, among those, the lowest row).
        /// </summary>
        public FieldRegion BottomLeftRegion { get; private set; }

        /// <summary>
        /// The rectangle around every region, along the first region's axes.
        /// </summary>
        public Polygon2D FieldBounds { get; private set; }

        /// <summary>
        /// The depth of the field along its ranges, alleys and stack alleys included.
        /// </summary>
        public GeoDistance FieldLength { get; private set; } = new(0);

        /// <summary>
        /// The width of the field across its rows.
        /// </summary>
        public GeoDistance FieldWidth { get; private set; } = new(0);

        public SpatialPlot this[PlotPosition plot] => GetSpatialPlot(plot);

        public SpatialPlot this[int range, int row] => GetSpatialPlot(new PlotPosition(range, row));

        /// <summary>
        /// The plot under the point, or null outside the regions or in an alley.
        /// </summary>
        public SpatialPlot this[Point2D point] => GetSpatialPlotFromPoint(point);

        /// <summary>
        /// Rebuilds every region from the given lines (the map was re-laid out).
        /// </summary>
        public void UpdateAbLines(FieldABLine[] abLines)
        {
            FieldABLines = abLines ?? Array.Empty<FieldABLine>();
            Regions = FieldABLines.Select(l => new FieldRegion(l, PlotDimensions)).ToArray();
            BottomLeftRegion = Regions.OrderBy(r => r.StartPlot.Range).ThenBy(r => r.StartPlot.Row).FirstOrDefault();
            CalculateBounds();
        }

        public bool ContainsPlot(PlotPosition plot) => plot != null && GetRegionFromPlot(plot) != null;

        public bool ContainsPoint(Point2D point) => GetRegionFromPoint(point) != null;

        public FieldRegion GetRegionFromPlot(PlotPosition plot) => GetRegionFromPlot(plot.Range, plot.Row);

        public FieldRegion GetRegionFromPlot(int range, int row) => Regions.FirstOrDefault(r => r.ContainsPlot(range, row));

        public FieldRegion GetRegionFromPoint(Point2D point) =>
            point == null ? null : Regions.FirstOrDefault(r => r.ContainsPoint(point));

        /// <summary>
        /// The region whose trip area (the region widened sideways) holds the point.
        /// </summary>
        public FieldRegion GetTripRegionFromPoint(Point2D point) =>
            point == null ? null : Regions.FirstOrDefault(r => r.ContainsTripPoint(point));

        /// <summary>
        /// The plot's polygon, or null when no region holds the plot.
        /// </summary>
        public SpatialPlot GetSpatialPlot(PlotPosition plot) =>
            plot == null ? null : GetRegionFromPlot(plot)?.GetSpatialPlot(plot);

        public SpatialPlot GetSpatialPlotFromPoint(Point2D point) => GetRegionFromPoint(point)?.GetSpatialPlot(point);

        /// <summary>
        /// Projects every region corner on the first region's up and right axes and keeps the
        /// extremes: the bounds, depth and width of the whole field.
        /// </summary>
        private void CalculateBounds()
        {
            if (Regions.Length == 0)
            {
                FieldBounds = null;
                FieldLength = new GeoDistance(0);
                FieldWidth = new GeoDistance(0);
                return;
            }

            var line = Regions[0].ABLine;
            var origin = Regions[0].BottomLeft;
            var upPoint = GreatCircle.GetDestinationCoordinate(origin, line.BottomToTopBearing, 1);
            var rightPoint = GreatCircle.GetDestinationCoordinate(origin, line.LeftToRightBearing, 1);

            double minUp = 0, maxUp = 0, minRight = 0, maxRight = 0;
            foreach (var corner in Regions.SelectMany(r => new[] { r.BottomLeft, r.BottomRight, r.TopRight, r.TopLeft }))
            {
                // Right of the rightward line is down; right of the upward line is right.
                var up = -GreatCircle.GetCrossTrackError(origin, rightPoint, corner).Meters;
                var right = GreatCircle.GetCrossTrackError(origin, upPoint, corner).Meters;
                minUp = Math.Min(minUp, up);
                maxUp = Math.Max(maxUp, up);
                minRight = Math.Min(minRight, right);
                maxRight = Math.Max(maxRight, right);
            }

            Point2D At(double up, double right) => GreatCircle.GetDestinationCoordinate(
                GreatCircle.GetDestinationCoordinate(origin, line.BottomToTopBearing, up), line.LeftToRightBearing, right);

            var bottomLeft = At(minUp, minRight);
            FieldBounds = new Polygon2D(new[] { bottomLeft, At(minUp, maxRight), At(maxUp, maxRight), At(maxUp, minRight), bottomLeft });
            FieldLength = new GeoDistance(maxUp - minUp);
            FieldWidth = new GeoDistance(maxRight - minRight);
        }
    }
}
