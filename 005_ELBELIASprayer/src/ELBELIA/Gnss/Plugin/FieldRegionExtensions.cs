/*
 * Maps a GNSS position to a range number in a field region. It measures the position's cross-track
 * distance from the great circle through BottomRight and BottomLeft, then divides by the range
 * pitch, which is plot length plus alley length. Results are offset by StartPlot.Range and are
 * null when the index falls outside 0 to RangesDeep-1. The above and below variants shift by half
 * an alley before rounding up or down. GetRangeFromPoint also requires the position to lie inside
 * a polygon built around that range's plot.
 */
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using System;

namespace ELBELIA.Gnss.Plugin
{
    public static class FieldRegionExtensions
    {
        public static int? GetRangeAbovePoint(this FieldRegion fieldRegion, GnssPosition position)
        {
            double crossTrackError = GreatCircle.GetCrossTrackError(fieldRegion.BottomRight, fieldRegion.BottomLeft, position).Meters;
            // With Length 10 and AlleyLength 2 the pitch is 12. A cross-track of 25 gives 24/12 =
            // 2, so ceil gives 2, and 26 gives 25/12, so ceil gives 3. A cross-track of 0.5 gives
            // ceil(-0.04) = 0, not null.
            double rangeAbove = crossTrackError - (fieldRegion.PlotDimensions.AlleyLength / 2);

            //Get the range index by calculating which plot length the range above point lies inside of
            int rangeIndex = (int)Math.Ceiling(rangeAbove / (fieldRegion.PlotDimensions.Length + fieldRegion.PlotDimensions.AlleyLength));

            // Indexes past either end of the region are reported as null, not clamped.
            if (rangeIndex < 0 || rangeIndex >= fieldRegion.Size.RangesDeep)
                return null;

            return fieldRegion.StartPlot.Range + rangeIndex;
        }

        public static int? GetRangeBelowPoint(this FieldRegion fieldRegion, GnssPosition position)
        {
            double crossTrackError = GreatCircle.GetCrossTrackError(fieldRegion.BottomRight, fieldRegion.BottomLeft, position).Meters;
            // With Length 10 and AlleyLength 2, a cross-track of 26 gives floor(27/12) - 1 = 1,
            // and 20 gives floor(21/12) - 1 = 0. Anything under 11.0 yields -1 and so null.
            double rangeBelow = crossTrackError + (fieldRegion.PlotDimensions.AlleyLength / 2);

            //Get the range index by calculating which plot length the range below point lies inside of
            int rangeIndex = (int)Math.Floor(rangeBelow / (fieldRegion.PlotDimensions.Length + fieldRegion.PlotDimensions.AlleyLength)) - 1;

            if (rangeIndex < 0 || rangeIndex >= fieldRegion.Size.RangesDeep)
                return null;

            return fieldRegion.StartPlot.Range + rangeIndex;
        }

        public static int? GetRangeFromPoint(this FieldRegion fieldRegion, GnssPosition position)
        {
            double crossTrackError = GreatCircle.GetCrossTrackError(fieldRegion.BottomRight, fieldRegion.BottomLeft, position).Meters;
            // With pitch 12, a cross-track of 26 or 24 both give index 2. The polygon test below
            // tells them apart.
            int rangeIndex = (int)Math.Floor(crossTrackError / (fieldRegion.PlotDimensions.Length + fieldRegion.PlotDimensions.AlleyLength));

            if (rangeIndex < 0 || rangeIndex >= fieldRegion.Size.RangesDeep)
                return null;

            //Construct a polygon that represents the plot area in the given position
            double abovePlotDistance = (rangeIndex * fieldRegion.PlotDimensions.Length) + ((rangeIndex + 0.5) * fieldRegion.PlotDimensions.AlleyLength);
            // For index 2 with Length 10 and AlleyLength 2, the plot spans 25 to 35 m from the
            // bottom edge. A point at 26 is inside, while 24 lies in the half-alley and returns
            // null.
            double belowPlotDistance = ((rangeIndex + 1) * fieldRegion.PlotDimensions.Length) + ((rangeIndex + 0.5) * fieldRegion.PlotDimensions.AlleyLength);
            double width = fieldRegion.PlotDimensions.Width;

            // Each side is pushed outward by one plot width, so the polygon is wide across the
            // region and tight only along the range direction.
            GnssPosition abovePlotLeftAdjusted = fieldRegion.BottomLeft.GetDestinationCoordinate(fieldRegion.ABLine.BottomToTopBearing, abovePlotDistance).GetDestinationCoordinate(fieldRegion.ABLine.RightToLeftBearing, width);
            GnssPosition abovePlotRightAdjusted = fieldRegion.BottomRight.GetDestinationCoordinate(fieldRegion.ABLine.BottomToTopBearing, abovePlotDistance).GetDestinationCoordinate(fieldRegion.ABLine.LeftToRightBearing, width);
            GnssPosition belowPlotRightAdjusted = fieldRegion.BottomRight.GetDestinationCoordinate(fieldRegion.ABLine.BottomToTopBearing, belowPlotDistance).GetDestinationCoordinate(fieldRegion.ABLine.LeftToRightBearing, width);
            GnssPosition belowPlotLeftAdjusted = fieldRegion.BottomLeft.GetDestinationCoordinate(fieldRegion.ABLine.BottomToTopBearing, belowPlotDistance).GetDestinationCoordinate(fieldRegion.ABLine.RightToLeftBearing, width);

            // The first corner is repeated to close the ring.
            Polygon2D plotPolygon = new Polygon2D(new Point2D[] { abovePlotLeftAdjusted, abovePlotRightAdjusted, belowPlotRightAdjusted, belowPlotLeftAdjusted, abovePlotLeftAdjusted });

            if (!plotPolygon.Contains(position))
                return null;

            return fieldRegion.StartPlot.Range + rangeIndex;
        }
    }
}
