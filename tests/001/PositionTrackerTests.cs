// The position tracker thins a track by time, distance, PDOP and collinearity.
using GARRINIX.Positioning;
using Xunit;
using static Embedded.Tests.Garrinix.GnssTestDoubles;

namespace Embedded.Tests.Garrinix;

public class PositionTrackerTests
{
    private static readonly DateTime Start = new(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Track_keeps_only_points_that_pass_the_filters()
    {
        var device = new FakeGnssDevice();
        var tracker = new GnssPositionTracker(device) { PdopThreshold = 3 };
        var track = new List<GnssPosition>();
        tracker.TrackListChanged += (_, e) => track.Add(e.Added);

        device.Raise(At(0, 0)); // ignored: not started
        tracker.Start();
        Assert.True(device.IsEnabled);

        var first = At(0, 0);
        var afterALongLeg = At(40, 100);
        var farther = At(60, 200);
        var last = At(65, 260);
        device.Raise(first);
        device.Raise(At(5, 50)); // under the 10 s minimum time
        device.Raise(At(20, 1)); // under the 3 m minimum distance
        device.Raise(At(30, 100, pdop: 5)); // PDOP above the threshold
        device.Raise(afterALongLeg);
        device.Raise(At(50, 110)); // a short step in line with the last leg
        device.Raise(farther);
        device.Raise(At(62, 300, FixType.NotAvailable)); // no fix
        device.Raise(last); // under the minimum time again, but the last good point
        tracker.Stop();

        Assert.Equal(new[] { first, afterALongLeg, farther, last }, track);

        device.Raise(At(200, 1000)); // ignored: stopped
        Assert.Equal(4, track.Count);
    }

    /// <summary>A 3D fix <paramref name="metersNorth" /> of 45°N 93°W, <paramref name="seconds" /> after the start.</summary>
    private static GnssPosition At(int seconds, double metersNorth, FixType fixType = FixType.ThreeDimensional, double pdop = 2) =>
        new(Start.AddSeconds(seconds), 45 + metersNorth / NorthNavigator.MetersPerDegree, -93)
        {
            FixType = fixType,
            Accuracy = new GnssPositionAccuracy(1, 1.5, pdop)
        };
}
