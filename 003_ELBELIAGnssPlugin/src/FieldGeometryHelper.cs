using GARRINIX.Geometry;
using GARRINIX.Positioning;
using GARRINIX.Units;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ELBELIA.Gnss.Plugin;

public class FieldGeometryHelper
{
    readonly FieldCreator _fieldCreator;

    public FieldGeometryHelper(FieldCreator fieldCreator)
    {
        // Every instance method uses the creator to find regions, so it is required up front.
        _fieldCreator = fieldCreator ?? throw new ArgumentNullException(nameof(fieldCreator));
    }

    /// <summary>
    /// Gives the edge of p1 that it shares with p2. This applies only to plots one row or one range
    /// apart; the same plot, diagonal neighbours and plots farther apart give null.
    /// </summary>
    public static Edge? GetSharedEdge(PlotPosition p1, PlotPosition p2)
    {
        // Null safety: if either plot missing, no shared edge
        if (p1 == null || p2 == null)
            return null;

        // Same range but different row to either side
        if (p1.Range == p2.Range)
        {
            int rowDiff = Math.Abs(p1.Row - p2.Row);
            if (rowDiff == 1)
            {
                // p2 to the left of p1  shared edge on LEFT of p1
                return p1.Row > p2.Row ? Edge.Left : Edge.Right;
            }
        }
        // Same row but different range
        else if (p1.Row == p2.Row)
        {
            int rangeDiff = Math.Abs(p1.Range - p2.Range);
            if (rangeDiff == 1)
            {
                // p2 below p1  shared edge on BOTTOM of p1
                return p1.Range > p2.Range ? Edge.Bottom : Edge.Top;
            }
        }

        // Otherwise they don't share a valid edge
        return null;
    }

    /// <summary>
    /// Normalizes an angle in degrees to ensure it is within the range [0, 360).
    /// </summary>
    /// <param name="angle">The angle in degrees to normalize.</param>
    /// <returns>The normalized angle in degrees.</returns>
    public static double NormalizeAngle(double angle)
    {
        if (angle < 0)
        {
            if (angle < -360d)
            {
                // Angles below -360 are first reduced with % (which keeps the sign in C#) and then
                // shifted up. Example: -450 % -360 = -90, plus 360 gives 270.
                angle = (angle % -360d) + 360d;
            }
            else
            {
                // For angles in [-360, 0), adding one turn is enough: -30 becomes 330.
                angle += 360d;
            }
        }
        // This runs after the negative branch on purpose. -720 becomes 0 + 360 = 360 there, and
        // this step folds it back to 0. 725 becomes 5.
        if (angle >= 360d)
        {
            angle %= 360d;
        }
        return angle;
    }

    /// <summary>
    /// Converts a navigation bearing angle (measured clockwise from north in degrees) to a Cartesian angle (measured counterclockwise from the positive X-axis in degrees).
    /// </summary>
    /// <param name="bearing">Bearing angle in degrees</param>
    /// <returns>Cartesian angle in degrees</returns>
    private static double BearingToCartesianAngle(double bearing)
    {
        // A bearing turns clockwise from north and a Cartesian angle turns counterclockwise from
        // +X, so the sign flips and 90 is added. Bearing 0 (north) gives 90, and bearing 90 (east)
        // gives 0.
        double cartesianAngle = -bearing + 90d;
        cartesianAngle = NormalizeAngle(cartesianAngle);
        return cartesianAngle;
    }

    static Point2D? FindIntersection(Point2D p1, Point2D p2, Point2D p3, Point2D p4, out bool linesIntersect, out bool segmentsIntersect)
    {
        // Get the segments' parameters.
        double dx12 = p2.X - p1.X;
        double dy12 = p2.Y - p1.Y;
        double dx34 = p4.X - p3.X;
        double dy34 = p4.Y - p3.Y;

        // Solve for t1 and t2
        double denominator = dy12 * dx34 - dx12 * dy34;

        // t1 is the fraction along p1->p2 and t2 the fraction along p3->p4. When the lines are
        // parallel the denominator is zero, and a non-zero numerator divided by it gives infinity.
        double t1 = ((p1.X - p3.X) * dy34 + (p3.Y - p1.Y) * dx34) / denominator;
        if (double.IsInfinity(t1))
        {
            // The lines are parallel (or close enough to it).
            linesIntersect = false;
            segmentsIntersect = false;
            return null;
        }
        // From here the infinite lines meet, even if the segments do not. Callers use this to keep
        // off-segment hits as fallback candidates.
        linesIntersect = true;

        double t2 = ((p3.X - p1.X) * dy12 + (p1.Y - p3.Y) * dx12) / -denominator;

        // Find the point of intersection.
        var intersection = new Point2D(p1.X + dx12 * t1, p1.Y + dy12 * t1);

        // The segments intersect if t1 and t2 are between 0 and 1.
        segmentsIntersect = ((t1 >= 0d && t1 <= 1d) && (t2 >= 0d && t2 <= 1d));

        // Return the point of intersection.
        return intersection;
    }

    static Point2D? FindIntersection(Point2D p1, Point2D p2, Point2D rayOrigin, double bearing)
    {

        // Find cartesian angle from bearing
        var rayAngle = BearingToCartesianAngle(bearing).ToRadians();

        double A = p2.X - p1.X;
        double B = p2.Y - p1.Y;
        double cos = Math.Cos(rayAngle);
        double sin = Math.Sin(rayAngle);
        // t is the cross product of the segment direction and the ray direction. It is zero when
        // the ray runs parallel to the segment.
        double t = B * cos - A * sin;

        var tTop = ((p1.X - rayOrigin.X) * sin + (rayOrigin.Y - p1.Y) * cos) / t;
        if (double.IsInfinity(tTop))
            return null;
            
        var tBottom = ((rayOrigin.X - p1.X) * B + (p1.Y - rayOrigin.Y) * A) / -t;
        // tTop must lie in [0,1] so the hit is on the segment. tBottom must be >= 0 so the hit is
        // ahead of the origin along the heading; points behind the vehicle are rejected.
        bool segmentIntersection = ((tTop >= 0d && tTop <= 1d) && (tBottom >= 0d));
        if (!segmentIntersection)
            return null;

        var intersection = new Point2D(p1.X + A * tTop, p1.Y + B * tTop);
        return intersection;
    }

    static IEnumerable<(Point2D hit, FieldLine line, Edge edge, PlotPosition plot, PlotEventType type)>
    GetBestHit(Point2D position,
               bool isInPlot,
               List<(Point2D, FieldLine, Edge, PlotPosition, PlotEventType)> hits)
    {
        // Hits are sorted nearest first. From outside the plot, the nearest crossing is the entry
        // and any farther crossing is the exit. From inside, every crossing is an exit.
        return
            hits.OrderBy(n => n.Item1.DistanceTo(position).Meters)
                .Select((n, i) => (n.Item1,
                                    n.Item2,
                                    n.Item3,
                                    n.Item4,
                                    type: isInPlot
                            ? PlotEventType.PlotExit
                            : i == 0
                                ? PlotEventType.PlotEntry
                                : PlotEventType.PlotExit));
    }

    /// <summary>
    /// Test trip boundaries for projected hits
    /// </summary>
    static List<(Edge edge, Point2D hit, FieldLine line)>
    TestProjectedPositionIntersectsRegionTripBoundary(GnssPosition position, double heading, FieldRegion region)
    {
        // New list of projected boundary hits
        var hits = new List<(Edge edge, Point2D hit, FieldLine line)>();

        // Perform intersections
        Point2D? hit = FindIntersection(region.TripBottomLeft, region.TripBottomRight, position, heading);
        if (hit is not null)
        {
            var line = new FieldLine(region.TripBottomLeft, region.TripBottomRight);
            hits.Add((Edge.Bottom, hit, line));
        }

        hit = FindIntersection(region.TripBottomLeft, region.TripTopLeft, position, heading);
        if (hit is not null)
        {
            var line = new FieldLine(region.TripBottomLeft, region.TripTopLeft);
            hits.Add((Edge.Left, hit, line));
        }

        hit = FindIntersection(region.TripTopLeft, region.TripTopRight, position, heading);
        if (hit is not null)
        {
            var line = new FieldLine(region.TripTopLeft, region.TripTopRight);
            hits.Add((Edge.Top, hit, line));
        }

        hit = FindIntersection(region.TripTopRight, region.TripBottomRight, position, heading);
        if (hit is not null)
        {
            var line = new FieldLine(region.TripTopRight, region.TripBottomRight);
            hits.Add((Edge.Right, hit, line));
        }

        // Return the capture hits
        return hits;
    }

    /// <summary>
    /// Computes the back-projected intersection point between the last and current GNSS positions and a field line.
    /// </summary>
    /// <param name="position">The current GNSS position.</param>
    /// <param name="lastPosition">The previous GNSS position.</param>
    /// <param name="line">The field line to intersect with.</param>
    /// <returns>
    /// The intersection point as a <see cref="Point2D"/>. If no intersection is found, returns <paramref name="position"/>.
    /// </returns>
    public Point2D ComputeBackProjectedLineCrossing(
        GnssPosition position,
        GnssPosition lastPosition,
        FieldLine line)
    {
        Point2D? exitPoint = FindIntersection(line.PointA,
                                              line.PointB,
                                              lastPosition,
                                              position,
                                              out _,
                                              out bool exitIntersects);
        
        // If the last-to-current segment never crosses the line, the current position is used as
        // the crossing point.
        return exitIntersects ? exitPoint! : position;  // Return the intersection point or the current position if none found
    }

    /// <summary>
    /// Attempts to compute the closest plot boundary intersection from a back-projected GNSS trajectory.
    /// </summary>
    /// <param name="position">The current GNSS position.</param>
    /// <param name="lastPosition">The previous GNSS position.</param>
    /// <param name="plot">The plot to test for exit boundary intersections.</param>
    /// <param name="exitPoint">
    /// When this method returns, contains the closest exit point if an intersection occurred; otherwise, <c>null</c>.
    /// </param>
    /// <param name="exitLine">
    /// When this method returns, contains the boundary line of the plot that was exited; otherwise, <c>null</c>.
    /// </param>
    /// <param name="exitEdge">
    /// When this method returns, contains the edge of the plot corresponding to the exit point; otherwise, the default edge.
    /// </param>
    /// <returns>
    /// <c>true</c> if an exit boundary intersection was found; otherwise, <c>false</c>.
    /// </returns>
    /// <remarks>
    /// The method back-projects the positional trajectory from <paramref name="lastPosition"/> to
    /// <paramref name="position"/> to compute the closest crossing of the plot boundary.</remarks>
    public bool ComputeClosestPlotBoundaryIntersection(
        Point2D position,
        Point2D lastPosition,
        SpatialPlot plot,
        out Point2D? exitPoint,
        out FieldLine? exitLine,
        out Edge exitEdge
    )
    {
        
        var backProjectedHits = ComputeProjectedBoundaryIntersectionsForPlot(position, lastPosition, plot);
        // The hits arrive sorted by distance, so the first one is the closest. The cast to a
        // nullable tuple lets FirstOrDefault return null instead of a default tuple when the list
        // is empty.
        var projEvent = backProjectedHits.Select(n => ((Point2D, FieldLine, Edge, PlotPosition, PlotEventType)?)n).FirstOrDefault();

        if (projEvent != null)
        {
            (Point2D hit, FieldLine line, Edge edge, var _, var _) = projEvent.Value;
            exitPoint = hit;
            exitLine = line;
            exitEdge = edge;
            return true;
        }

        exitPoint = null!;
        exitLine = null!;
        // When nothing is found, exitEdge still has to be assigned, so Bottom is only a
        // placeholder. Callers should check the return value first.
        exitEdge = Edge.Bottom;
        return false;
    }

    public List<(Point2D hit, FieldLine line, Edge edge, PlotPosition plot, PlotEventType type)>
    ComputeProjectedPlotEvents(GnssPosition position, double heading, FieldRegion region, PlotPosition nearestPlot)
    {
        // Refuse to project zero‑speed (or negligible‑speed) ray
        if (position.Speed is null || Math.Abs(position.Speed.Value.MetersPerSecond) < 0.1)
        {
            return new List<(Point2D hit, FieldLine line, Edge edge, PlotPosition plot, PlotEventType type)>();
        }

        if (nearestPlot is not null)
        {
            bool isInPlot;
            try
            {
                var regionForNearest = _fieldCreator.GetRegionFromPlot(nearestPlot);
                // A plot with no region, or a plot the region rejects, counts as "not inside", so
                // its nearest crossing is reported as an entry.
                isInPlot = regionForNearest?.PlotContainsPoint(nearestPlot, position) ?? false;
            }
            catch (ArgumentException)
            {
                // If the nearestPlot is invalid, assume it's not in the plot
                isInPlot = false;
            }

            var projectedEvents = new List<(Point2D hit, FieldLine line, Edge edge, PlotPosition plot, PlotEventType type)>(ComputeProjectedBoundaryIntersectionsForPlot(position, heading, nearestPlot, isInPlot));

            // Include adjacent plots; test plots that would be encountered in the local bearing direction
            if(GeoMath.AreWithinTolerance(heading, region.ABLine.BottomToTopBearing, 90))           //  Heading toward the top
            {
                if (GeoMath.AreWithinTolerance(heading, region.ABLine.LeftToRightBearing, 90))      //  Heading toward the right
                {
                    // Besides the nearest plot, the three neighbours ahead (next range, next row,
                    // and the diagonal between them) are projected. Their events are always typed
                    // as if the vehicle were outside them.
                    projectedEvents.AddRange(ComputeProjectedBoundaryIntersectionsForPlot(position, heading, new PlotPosition(nearestPlot.Range + 1, nearestPlot.Row    ), false));
                    projectedEvents.AddRange(ComputeProjectedBoundaryIntersectionsForPlot(position, heading, new PlotPosition(nearestPlot.Range + 1, nearestPlot.Row + 1), false));
                    projectedEvents.AddRange(ComputeProjectedBoundaryIntersectionsForPlot(position, heading, new PlotPosition(nearestPlot.Range    , nearestPlot.Row + 1), false));
                }
                else                                                                        //  Heading toward the left
                {
                    projectedEvents.AddRange(ComputeProjectedBoundaryIntersectionsForPlot(position, heading, new PlotPosition(nearestPlot.Range + 1, nearestPlot.Row    ), false));
                    projectedEvents.AddRange(ComputeProjectedBoundaryIntersectionsForPlot(position, heading, new PlotPosition(nearestPlot.Range + 1, nearestPlot.Row - 1), false));
                    projectedEvents.AddRange(ComputeProjectedBoundaryIntersectionsForPlot(position, heading, new PlotPosition(nearestPlot.Range    , nearestPlot.Row - 1), false));
                }
            }
            else                                                                                                            //  Heading toward the bottom
            {
                if (GeoMath.AreWithinTolerance(heading, region.ABLine.LeftToRightBearing, 90))      //  Heading toward the right
                {
                    projectedEvents.AddRange(ComputeProjectedBoundaryIntersectionsForPlot(position, heading, new PlotPosition(nearestPlot.Range - 1, nearestPlot.Row    ), false));
                    projectedEvents.AddRange(ComputeProjectedBoundaryIntersectionsForPlot(position, heading, new PlotPosition(nearestPlot.Range - 1, nearestPlot.Row + 1), false));
                    projectedEvents.AddRange(ComputeProjectedBoundaryIntersectionsForPlot(position, heading, new PlotPosition(nearestPlot.Range    , nearestPlot.Row + 1), false));
                }
                else
                {
                    projectedEvents.AddRange(ComputeProjectedBoundaryIntersectionsForPlot(position, heading, new PlotPosition(nearestPlot.Range - 1, nearestPlot.Row    ), false));
                    projectedEvents.AddRange(ComputeProjectedBoundaryIntersectionsForPlot(position, heading, new PlotPosition(nearestPlot.Range - 1, nearestPlot.Row - 1), false));
                    projectedEvents.AddRange(ComputeProjectedBoundaryIntersectionsForPlot(position, heading, new PlotPosition(nearestPlot.Range    , nearestPlot.Row - 1), false));
                }
            }

            // Compute region tests
            bool inRegion;
            try
            {
                var trip = _fieldCreator.GetTripRegionFromPoint(position);
                inRegion = trip is not null;
            }
            catch (ArgumentException)
            {
                // If the position is invalid, assume it's not in a trip region
                inRegion = false;
            }

            var hits = TestProjectedPositionIntersectsRegionTripBoundary(position, heading, region);
            var closest = GetClosestFieldEvent(hits, position);
            if (closest?.hit is not null)
            {
                // A crossing of the region's boundary is a field exit or entry: the observer schedules and handles
                // only plot and field events (a trip type here made every fix inside a field throw).
                var type = inRegion ? PlotEventType.FieldExit : PlotEventType.FieldEntry;

                // With fewer than four plot events the trip event is appended. Otherwise it goes
                // in front of the first plot event that is farther away, and the last entry is
                // dropped so the list keeps its length. If no plot event is farther, the list
                // stays unchanged.
                if (projectedEvents.Count < 4)
                {
                    // Trip events carry a null plot because they belong to the region boundary,
                    // not to a grid cell.
                    projectedEvents.Add((closest.Value.hit, closest.Value.line, closest.Value.edge, null, type));
                }
                else
                {
                    foreach(var event_ in projectedEvents)
                    {
                        if (IsCloser(position, closest.Value.hit, event_.hit))
                        {
                            // IndexOf finds the first equal tuple. The loop breaks right after the
                            // insert, so the list is never changed while it is still being walked.
                            var idx = projectedEvents.IndexOf(event_);
                            projectedEvents.Insert(idx, (closest.Value.hit, closest.Value.line, closest.Value.edge, null, type));
                            projectedEvents.Remove(projectedEvents.Last());
                            break;
                        }
                    }
                }
            }

            return projectedEvents;
        }
        else
        {

            // Stop on ray crossing the first region boundary
            FieldLine? tripLine; PlotPosition? tripPlot; Edge edge;
            // With no nearest plot, the first region boundary ahead supplies both the region and a
            // plot. trip is false, so any edge counts. The method then calls itself once with that
            // plot, which is no longer null.
            var crossing = ComputeRegionEntryPoint(position, heading, false, out tripLine, out tripPlot, out region, out edge);
            if (tripPlot is null)
            {
                return new List<(Point2D hit, FieldLine line, Edge edge, PlotPosition plot, PlotEventType type)>();
            }

            return ComputeProjectedPlotEvents(position, heading, region, tripPlot);
        }

    }

    /// <summary>
    /// Computes the trip line and relevant plot positions based on the vehicle's current GNSS position and heading within a field region.
    /// </summary>
    /// <param name="position">Current GNSS position</param>
    /// <param name="heading">Current vehicle heading in degrees</param>
    /// <param name="region">Field region containing trip boundaries</param>
    /// <param name="tripLine">Output parameter for the trip line</param>
    /// <param name="tripPlot">Output parameter for the trip plot position</param>
    /// <param name="isBoundary">True if the vehicle is on the region boundary</param>
    /// <returns>Intersection point on the trip line or null if no intersection</returns>
    public Point2D? ComputeProjectedTripLine(
        GnssPosition position, 
        double heading, 
        FieldRegion region,
        out FieldLine? tripLine, 
        out PlotPosition? tripPlot,
        out bool isBoundary
    )
    {
        bool aDestination = GeoMath.AreWithinTolerance(heading, region.ABLine.BottomToTopBearing, 90);
        // This is the distance from the bottom trip line expressed in range pitches. With Length
        // 10 and AlleyLength 2 the pitch is 12 m, so a vehicle 30 m up gives 2.5. Heading up
        // rounds that to line 3, heading down to line 2.
        var tripRef = GeoMath.GetCrossTrackError(region.TripBottomRight, region.TripBottomLeft, position).Meters / (region.PlotDimensions.Length + region.PlotDimensions.AlleyLength);

        // Find the index of the trip line being approached
        int tripLineIndex = (int)(aDestination ? Math.Ceiling(tripRef) : Math.Floor(tripRef));

        // Ensure we don't go below zero or above the max
        tripLineIndex = tripLineIndex < 0 ? 0 : tripLineIndex;
        // Clamps the index to [0, RangesDeep], so a vehicle outside the region still targets the
        // first or last trip line.
        tripLineIndex = tripLineIndex > region.Size.RangesDeep ? region.Size.RangesDeep : tripLineIndex;

        // Index 0 and index RangesDeep are the region's outer bottom and top trip lines.
        isBoundary = tripLineIndex == 0 || tripLineIndex == region.Size.RangesDeep;

        var nTripLine = new FieldLine(GeoMath.GetDestinationCoordinate(region.TripBottomLeft, region.ABLine.BottomToTopBearing, tripLineIndex * (region.PlotDimensions.Length + region.PlotDimensions.AlleyLength)),
                                        GeoMath.GetDestinationCoordinate(region.TripBottomRight, region.ABLine.BottomToTopBearing, tripLineIndex * (region.PlotDimensions.Length + region.PlotDimensions.AlleyLength)));

        // Use back projection for capture
        Point2D? intersection = FindIntersection(nTripLine.PointA, nTripLine.PointB, position, heading);
        if (intersection is not null)
        {
            // The row index is the cross-track distance from the left trip edge divided by plot
            // width, rounded up. At 7.5 m with a 3 m width this gives row 3.
            var tripPlotIndex = (int)Math.Ceiling(GeoMath.GetCrossTrackError(region.TripBottomLeft, region.TripTopLeft, intersection).Meters / region.PlotDimensions.Width);
            tripLine = nTripLine;
            // When heading up, the plot being entered lies above trip line n, so its range is n +
            // 1. When heading down it is n.
            tripPlot = new PlotPosition(aDestination ? tripLineIndex + 1 : tripLineIndex, tripPlotIndex);
            return intersection;
        }

        tripLine = null;
        tripPlot = null!;
        return null;
    }

    public Point2D? ComputeRegionEntryPoint(
        GnssPosition position,
        double heading,
        bool trip,
        out FieldLine? tripLine,
        out PlotPosition? tripPlot,
        out FieldRegion? tripRegion,
        out Edge edge)
    {
        // 1. Gather every region's boundary intersections
        var allHits = FindProjectedRegionIntersections(position, heading);

        // 2. Flatten + filter
        var best = allHits
            .SelectMany(regionPair =>
                regionPair.hits.Select(hitPair =>
                    new
                    {
                        region = regionPair.region,
                        edge = hitPair.edge,
                        hit = hitPair.hit,
                        line = hitPair.line
                    }))
            .Where(n => !trip ||
                        n.edge == Edge.Top ||
                        n.edge == Edge.Bottom)
            .OrderBy(n => position.DistanceTo(n.hit).Meters)
            .FirstOrDefault();

        if (best is not null)
        {
            tripLine = best.line;
            tripPlot = best.region.GetNearestPlotFromPoint(best.hit);
            tripRegion = best.region;
            edge = best.edge;
            return best.hit;
        }

        tripLine = null;
        tripPlot = null!;
        tripRegion = null!;
        // Bottom is only a placeholder when nothing is hit. The null return is what signals the
        // miss.
        edge = Edge.Bottom;
        return null;
    }


    public bool IsSameEdge(
    PlotPosition plot1, Edge edge1,
    PlotPosition plot2, Edge edge2)
    {
        // A null second plot never matches.
        if (plot2 is null)
            return false;

        // 1) Fast path: same region, adjacent along range using shared alley rule
        var r1 = _fieldCreator.GetRegionFromPlot(plot1);
        var r2 = _fieldCreator.GetRegionFromPlot(plot2);

        if (ReferenceEquals(r1, r2))
        {
            // Range neighbours share one physical edge only when there is no alley between them.
            // With AlleyLength > 0, top and bottom are separate lines.
            if (plot2.Range == plot1.Range + 1 && plot2.Row == plot1.Row)
                return r1 is not null && r1.PlotDimensions.AlleyLength == 0 && edge1 == Edge.Top && edge2 == Edge.Bottom;

            if (plot2.Range == plot1.Range - 1 && plot2.Row == plot1.Row)
                return r1 is not null && r1.PlotDimensions.AlleyLength == 0 && edge1 == Edge.Bottom && edge2 == Edge.Top;

            // Row neighbours always touch, so left and right edges match without any geometry
            // test.
            if (plot2.Row == plot1.Row - 1 && plot2.Range == plot1.Range)
                return edge1 == Edge.Left && edge2 == Edge.Right;

            if (plot2.Row == plot1.Row + 1 && plot2.Range == plot1.Range)
                return edge1 == Edge.Right && edge2 == Edge.Left;

            // Not adjacent: only the same edge of the same plot matches
            return plot2 == plot1 && edge1 == edge2;
        }

        // 2) General path: compare the actual edge geometry with a modest tolerance
        var line1 = r1?.GetSpatialPlot(plot1).GetEdgeLine(edge1);
        var line2 = r2?.GetSpatialPlot(plot2).GetEdgeLine(edge2);
        // A plot that lies in no region has no edge to share.
        if (line1 is null || line2 is null)
            return false;

        return (line1.PointA.DistanceTo(line2.PointB).Meters < 0.000010 &&
                line1.PointB.DistanceTo(line2.PointA).Meters < 0.000010) ||
               (line1.PointA.DistanceTo(line2.PointA).Meters < 0.000010 &&
                line1.PointB.DistanceTo(line2.PointB).Meters < 0.000010);
    }

    /// <summary>
    /// Intersection data containing a point, edge enum, and field line
    /// </summary>
    public List<(Edge edge, Point2D hit, FieldLine line)>
    TestProjectedPositionIntersectsRegionBoundary(GnssPosition position, double heading, FieldRegion region)
    {
        // New list of projected boundary hits
        var hits = new List<(Edge edge, Point2D hit, FieldLine line)>();

        // Perform intersections
        Point2D? hit = FindIntersection(region.BottomLeft, region.BottomRight, position, heading);
        if (hit is not null)
        {
            var line = new FieldLine(region.BottomLeft, region.BottomRight);
            hits.Add((Edge.Bottom, hit, line));
        }

        hit = FindIntersection(region.BottomLeft, region.TopLeft, position, heading);
        if (hit is not null)
        {
            var line = new FieldLine(region.BottomLeft, region.TopLeft);
            hits.Add((Edge.Left, hit, line));
        }

        hit = FindIntersection(region.TopLeft, region.TopRight, position, heading);
        if (hit is not null)
        {
            var line = new FieldLine(region.TopLeft, region.TopRight);
            hits.Add((Edge.Top, hit, line));
        }

        hit = FindIntersection(region.TopRight, region.BottomRight, position, heading);
        if (hit is not null)
        {
            var line = new FieldLine(region.TopRight, region.BottomRight);
            hits.Add((Edge.Right, hit, line));
        }

        // Return the capture hits
        return hits;
    }

    /// <summary>
    /// Computes the intersection points between the edges of the current plot
    /// and the transit line from the previous positional coordinate using back projection.
    /// Assumes plot exists.
    /// </summary>
    /// <param name="position">Current position coordinate</param>
    /// <param name="lastPosition">Last (previous) position coordinate</param>
    /// <param name="plot">Plot whose edges are tested</param>
    /// <param name="isInPlot">True if the position is inside the plot</param>
    /// <returns>List of intersection points</returns>
    IEnumerable<(Point2D hit, FieldLine line, Edge edge, PlotPosition plot, PlotEventType type)>
    ComputeProjectedBoundaryIntersectionsForPlot(Point2D position, Point2D lastPosition, SpatialPlot plot, bool isInPlot = false)
    {
        if (plot == null)
            throw new ArgumentNullException(nameof(plot));

        // Plots outside every region return no events instead of throwing further in.
        if (!_fieldCreator.ContainsPlot(plot))
        {
            // Avoid geometry when plot is not located in any regions
            return new List<(Point2D hit, FieldLine line, Edge edge, PlotPosition plot, PlotEventType type)>();
        }

        var region = _fieldCreator.GetRegionFromPlot(plot);

        var backProjectedHits = new List<(Point2D hit, FieldLine line, Edge edge, PlotPosition plot, PlotEventType type)>();

        if (region is null)
        {
            return backProjectedHits;
        }

        var candidateHits = new List<(Point2D hit, FieldLine line, Edge edge, PlotPosition plot, PlotEventType type)>
        (); 
        PlotEventType type = isInPlot ? PlotEventType.PlotExit : PlotEventType.PlotEntry;


        // Top
        FieldLine edgeLine = new FieldLine(plot.TopLeft, plot.TopRight);
        // The segment runs from the current position back to the last one, so the crossings lie on
        // the path already travelled.
        Point2D? exitPoint = FindIntersection(edgeLine.PointA,
                                              edgeLine.PointB,
                                              position,
                                              lastPosition,
                                              out bool linesIntersect,
                                              out bool exitIntersects);
        if (exitIntersects)
        {
            backProjectedHits.Add((exitPoint!, edgeLine, Edge.Top, plot, type));
        }
        else if (linesIntersect)
        {
            // Lines that meet but whose segments do not are kept as fallbacks. This covers a fix
            // that jumped past an edge.
            candidateHits.Add((exitPoint!, edgeLine, Edge.Top, plot, type));
        }

        // Bottom
        edgeLine = new FieldLine(plot.BottomLeft, plot.BottomRight);
        exitPoint = FindIntersection(edgeLine.PointA,
                                     edgeLine.PointB,
                                     position,
                                     lastPosition,
                                     out linesIntersect,
                                     out exitIntersects);
        if (exitIntersects)
        {
            backProjectedHits.Add((exitPoint!, edgeLine, Edge.Bottom, plot, type));
        }
        else if (linesIntersect)
        {
            candidateHits.Add((exitPoint!, edgeLine, Edge.Bottom, plot, type));
        }

        // Left
        edgeLine = new FieldLine(plot.BottomLeft, plot.TopLeft);
        exitPoint = FindIntersection(edgeLine.PointA,
                                     edgeLine.PointB,
                                     position,
                                     lastPosition,
                                     out linesIntersect,
                                     out exitIntersects);
        if (exitIntersects)
        {
            backProjectedHits.Add((exitPoint!, edgeLine, Edge.Left, plot, type));
        }
        else if (linesIntersect)
        {
            candidateHits.Add((exitPoint!, edgeLine, Edge.Left, plot, type));
        }

        // Right
        edgeLine = new FieldLine(plot.BottomRight, plot.TopRight);
        exitPoint = FindIntersection(edgeLine.PointA,
                                     edgeLine.PointB,
                                     position,
                                     lastPosition,
                                     out linesIntersect,
                                     out exitIntersects);
        if (exitIntersects)
        {
            backProjectedHits.Add((exitPoint!, edgeLine, Edge.Right, plot, type));
        }
        else if (linesIntersect)
        {
            candidateHits.Add((exitPoint!, edgeLine, Edge.Right, plot, type));
        }

        // True segment crossings take priority over extended-line candidates.
        var bestHit = GetBestHit(position, isInPlot, backProjectedHits).ToArray();
        if(bestHit.Length > 0)
            return bestHit;

        // If no intersections were found with the back-projected position, compute from candidate hits
        var fallbackHits = candidateHits.Where(h => plot.Geometry.Contains(h.Item1)).ToList();
        return GetBestHit(position, isInPlot, fallbackHits.Count > 0 ? fallbackHits : candidateHits);
    }

    /// <summary>
    /// Computes the intersection points between the edges of the current plot
    /// and the transit line from the current position coordinate, projected by heading.
    /// Assumes plot exists.
    /// </summary>
    /// <param name="position"> Position coordinate</param>
    /// <param name="heading">Projection angle (vector)</param>
    /// <param name="plot">Plot whose edges are tested</param>
    /// <param name="isInPlot">True if the position is inside the plot</param>
    /// <returns>List of intersection points</returns>
    IEnumerable<(Point2D hit, FieldLine line, Edge edge, PlotPosition plot, PlotEventType type)>
    ComputeProjectedBoundaryIntersectionsForPlot(Point2D position, double heading, PlotPosition plot, bool isInPlot = false)
    {
        if (plot == null)
            throw new ArgumentNullException(nameof(plot));

        if (!_fieldCreator.ContainsPlot(plot))
        {
            // Avoid geometry when plot is not located in any regions
            return new List<(Point2D hit, FieldLine line, Edge edge, PlotPosition plot, PlotEventType type)>();
        }

        var region = _fieldCreator.GetRegionFromPlot(plot);
            
        // Empty list of projected boundary hits
        var projectedBoundaryHits = new List<(Point2D hit, FieldLine line, Edge edge, PlotPosition plot, PlotEventType type)>();

        if (region is null)
        {
            return projectedBoundaryHits;
        }

        var spatialPlot = region.GetSpatialPlot(plot);
        PlotEventType type = isInPlot ? PlotEventType.PlotExit : PlotEventType.PlotEntry;

        // Projects from current position
        FieldLine edgeLine = new FieldLine(spatialPlot.TopLeft, spatialPlot.TopRight);
        Point2D? hit = FindIntersection(edgeLine.PointA, edgeLine.PointB, position, heading);
        if (hit is not null)
        {
            projectedBoundaryHits.Add((hit, edgeLine, Edge.Top, plot, type));
        }
        hit = FindIntersection(spatialPlot.BottomLeft, spatialPlot.BottomRight, position, heading);
        if (hit is not null)
        {
            FieldLine line = new FieldLine(spatialPlot.BottomLeft, spatialPlot.BottomRight);
            projectedBoundaryHits.Add((hit, line, Edge.Bottom, plot, type));
        }
        hit = FindIntersection(spatialPlot.BottomLeft, spatialPlot.TopLeft, position, heading);
        if (hit is not null)
        {
            FieldLine line = new FieldLine(spatialPlot.BottomLeft, spatialPlot.TopLeft);
            projectedBoundaryHits.Add((hit, line, Edge.Left, plot, type));
        }
        hit = FindIntersection(spatialPlot.BottomRight, spatialPlot.TopRight, position, heading);
        if (hit is not null)
        {
            FieldLine line = new FieldLine(spatialPlot.BottomRight, spatialPlot.TopRight);
            projectedBoundaryHits.Add((hit, line, Edge.Right, plot, type));
        }

        // Hits are ordered nearest first. From outside the plot, the first crossing ahead is the
        // entry and later ones are exits.
        return projectedBoundaryHits.OrderBy(n => n.hit.DistanceTo(position).Meters).Select(((n, i) => (n.hit, n.line, n.edge, n.plot, isInPlot ? PlotEventType.PlotExit : i == 0 ? PlotEventType.PlotEntry : PlotEventType.PlotExit)));
    }

    /// <summary>
    /// Computes the projected region boundary points from a given position and heading.
    /// </summary>
    /// <param name="position">Current GNSS position</param>
    /// <param name="heading">Direction of projection in degrees</param>
    /// <returns>List of projected intersection points with associated regions and edges</returns>
    private List<(FieldRegion region, List<(Edge edge, Point2D hit, FieldLine line)> hits)>
    FindProjectedRegionIntersections(GnssPosition position, double heading)
    {
        var results = new List<(FieldRegion region, List<(Edge edge, Point2D hit, FieldLine line)> hits)>();

        foreach (var region in _fieldCreator.Regions)
        {
            var detailedHits = TestProjectedPositionIntersectsRegionTripBoundary(position, heading, region);
            // Regions the ray never reaches are left out, so the results hold only regions with at
            // least one hit.
            if (detailedHits.Any())
            {
                results.Add((region, detailedHits));
            }
        }

        return results;
    }

    private (Edge edge, Point2D hit, FieldLine line)? GetClosestFieldEvent(List<(Edge edge, Point2D hit, FieldLine line)> items, GnssPosition position)
    {
        // Returns null on an empty list so the caller can tell "no boundary ahead" apart from a
        // real hit.
        if (items.Count < 1)
            return null;

        /// Remove the event that is farther away. Repeat until 1 exists.
        for (int i = 0; i < items.Count - 1; i = 0)
        {
            // a is 1 when items[0] is closer, which removes items[1]. Otherwise items[0] is
            // removed, including on a tie.
            int a = IsCloser(position, items[i].hit, items[i + 1].hit) ? 1 : 0;
            items.RemoveAt(a);
        }

        return items[0];
    }

    bool IsCloser(Point2D currentPosition, Point2D position, Point2D comparativePoint)
    {
        // A null candidate point never counts as closer.
        if (position is not null)
        {
            var one = GeoMath.GetDistance(currentPosition, position);
            var two = GeoMath.GetDistance(currentPosition, comparativePoint);
            if (one < two)
            {
                // One is closer this should be captured first!
                return true;
            }
        }
        return false;
    }
}
