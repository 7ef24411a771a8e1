using System.Runtime.CompilerServices;
using ELBELIA.Gnss.Plugin;
using ELBELIA.Alta.Gnss;
using GARRINIX;
using GARRINIX.Geometry;
using GARRINIX.Positioning;

namespace ELBELIA.Sprayer.Maps;

/// <summary>
/// Range lookups measure the cross-track distance from the bottom edge (BottomRight to BottomLeft)
/// and divide it by one range pitch, plot length plus alley length. A result outside
/// 0..RangesDeep-1 gives null.
/// </summary>
public static class FieldRegionExtensions
{
    /// <summary>
    /// Gets the range in the field region directly above a given position
    /// </summary>
    /// <param name="fieldRegion">The field region</param>
    /// <param name="position">The position</param>
    /// <returns>The range directly above the point, or null if not found.</returns>
    public static int? GetRangeAbovePoint(this FieldRegion fieldRegion, GnssPosition position)
    {
        double crossTrackErrorFromBottomLeft = GeoMath.GetCrossTrackError(fieldRegion.BottomRight, fieldRegion.BottomLeft, position).Meters;
        // The point is shifted back half an alley and rounded up, so a point inside range i's plot
        // or the alley past it maps to range i+1. With length 5 and alley 1, a point at 3 gives
        // ceil(2.5/6) = 1.
        double xOffsetFromBottomLeft = crossTrackErrorFromBottomLeft - fieldRegion.PlotDimensions.AlleyLength / 2;

        int rangeIndex = (int)Math.Ceiling(xOffsetFromBottomLeft / (fieldRegion.PlotDimensions.Length + fieldRegion.PlotDimensions.AlleyLength));

        if (rangeIndex < 0 || rangeIndex >= fieldRegion.Size.RangesDeep)
            return null;

        return fieldRegion.StartPlot.Range + rangeIndex;
    }

    /// <summary>
    /// Gets the range in the field region directly below a given position
    /// </summary>
    /// <param name="fieldRegion">The field region</param>
    /// <param name="position">The position</param>
    /// <returns>The range directly below the point, or null if not found.</returns>
    public static int? GetRangeBelowPoint(this FieldRegion fieldRegion, GnssPosition position)
    {
        double crossTrackErrorFromBottomLeft = GeoMath.GetCrossTrackError(fieldRegion.BottomRight, fieldRegion.BottomLeft, position).Meters;
        // The point is shifted forward half an alley and floored minus one, giving the range whose
        // plot ends behind it. With length 5 and alley 1, a point at 8 gives floor(8.5/6) - 1 = 0.
        double xOffsetFromBottomLeft = crossTrackErrorFromBottomLeft + fieldRegion.PlotDimensions.AlleyLength / 2;

        int rangeIndex = (int)Math.Floor(xOffsetFromBottomLeft / (fieldRegion.PlotDimensions.Length + fieldRegion.PlotDimensions.AlleyLength)) - 1;

        if (rangeIndex < 0 || rangeIndex >= fieldRegion.Size.RangesDeep)
            return null;

        return fieldRegion.StartPlot.Range + rangeIndex;
    }

    /// <summary>
    /// Gets the range in the field region containing a given position
    /// </summary>
    /// <param name="fieldRegion">The field region</param>
    /// <param name="position">The position</param>
    /// <returns>The range containing the point, or null if not found.</returns>
    public static int? GetRangeFromPoint(this FieldRegion fieldRegion, GnssPosition position)
    {
        double crossTrackErrorFromBottomLeft = GeoMath.GetCrossTrackError(fieldRegion.BottomRight, fieldRegion.BottomLeft, position).Meters;

        // This is a plain floor with no alley shift, so each range owns its plot plus the
        // following alley.
        int rangeIndex = (int)Math.Floor(crossTrackErrorFromBottomLeft / (fieldRegion.PlotDimensions.Length + fieldRegion.PlotDimensions.AlleyLength));

        if (rangeIndex < 0 || rangeIndex >= fieldRegion.Size.RangesDeep)
            return null;

        // The box runs from half an alley after the start of this pitch to one plot length further
        // along. Points inside the pitch but outside that box fall through to null.
        double headrowXOffset = rangeIndex * fieldRegion.PlotDimensions.Length + (rangeIndex + 0.5) * fieldRegion.PlotDimensions.AlleyLength;
        double footrowXOffset = (rangeIndex + 1) * fieldRegion.PlotDimensions.Length + (rangeIndex + 0.5) * fieldRegion.PlotDimensions.AlleyLength;
        // The box is widened by one plot width to the left of BottomLeft and to the right of
        // BottomRight.
        double offsetFromABLine = fieldRegion.PlotDimensions.Width;

        GnssPosition headrowLeft = GeoMath.GetDestinationCoordinate(GeoMath.GetDestinationCoordinate(fieldRegion.BottomLeft, fieldRegion.ABLine.BottomToTopBearing, headrowXOffset), fieldRegion.ABLine.RightToLeftBearing, offsetFromABLine);
        GnssPosition headrowRight = GeoMath.GetDestinationCoordinate(GeoMath.GetDestinationCoordinate(fieldRegion.BottomRight, fieldRegion.ABLine.BottomToTopBearing, headrowXOffset), fieldRegion.ABLine.LeftToRightBearing, offsetFromABLine);
        GnssPosition footrowRight = GeoMath.GetDestinationCoordinate(GeoMath.GetDestinationCoordinate(fieldRegion.BottomRight, fieldRegion.ABLine.BottomToTopBearing, footrowXOffset), fieldRegion.ABLine.LeftToRightBearing, offsetFromABLine);
        GnssPosition footrowLeft = GeoMath.GetDestinationCoordinate(GeoMath.GetDestinationCoordinate(fieldRegion.BottomLeft, fieldRegion.ABLine.BottomToTopBearing, footrowXOffset), fieldRegion.ABLine.RightToLeftBearing, offsetFromABLine);

        // The first corner is repeated to close the ring.
        Polygon2D alleyVicinity = new Polygon2D(new Point2D[] { headrowLeft, headrowRight, footrowRight, footrowLeft, headrowLeft });

        if (!alleyVicinity.Contains(position))
            return null;

        return fieldRegion.StartPlot.Range + rangeIndex;
    }
}
