using GARRINIX.Geometry;
using GARRINIX.Positioning;

namespace ELBELIA.Gnss.Plugin;

public partial class HarvestAbLineCapture
{
    /// <summary>
    /// The bearings from the A point to each sample: their circular mean (compass degrees, 0 to
    /// 360) and the standard deviation of their spread around it, in radians, as
    /// ComputeProjectedError hands it to Math.Sin. Samples lying on the A point itself have no
    /// bearing and are left out; with none left both values are 0.
    /// </summary>
    private static void ComputeSampleStatistics(List<GnssPosition> samples, GnssPosition aPoint,
        out double averageBearing, out double bearingStandardDeviation)
    {
        var bearings = samples
            .Where(sample => GeoMath.GetDistance(aPoint, sample).Meters > 0)
            .Select(sample => GeoMath.GetBearing(aPoint, sample))
            .ToList();

        if (bearings.Count == 0)
        {
            averageBearing = 0;
            bearingStandardDeviation = 0;
            return;
        }

        var average = (ComputeAverageBearing(bearings) + 360) % 360;
        // Each deviation is the signed smallest angle to the mean, so 359 and 1 differ by 2.
        var variance = bearings
            .Select(bearing => (bearing - average + 540) % 360 - 180)
            .Average(deviation => deviation * deviation);

        averageBearing = average;
        bearingStandardDeviation = Math.Sqrt(variance).ToRadians();
    }
}
