using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using GARRINIX;
using ELBELIA.Gnss.Plugin;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Embedded.Tests.Gnss;

/// <summary>An AB line from a harvest pass (HarvestAbLineCapture on the loaded attachment's positions).</summary>
[Collection(GnssCollection.Name)]
public sealed class AbCaptureTests
{
    private static readonly Point2D A = new(-111.811878, 41.751367);

    /// <summary>
    /// A 2 ranges x 1 row map (6.096 m plots, 1.524 m wide, 0.457 m alleys), navigation northwards from 1,1, the
    /// capture started at A; then fixes every metre northwards, <paramref name="east" /> metres aside (alternating).
    /// </summary>
    private static async Task<(HarvestAbLineCapture Capture, TaskCompletionSource Finalized, FieldFeed Feed)> Pass(GnssPluginHost host, double east)
    {
        await host.Host.CreateAndActivateMap("harvest", 2, 1);
        host.Host.Navigator.CompassDirections = true;
        var feed = await FieldFeed.Attach(host);
        var capture = new HarvestAbLineCapture(host.Attachment, host.Host.Maps.MapAccess, host.Host.Navigator,
            host.Host.LoggerFactory.CreateLogger<HarvestAbLineCapture>());
        var finalized = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        capture.AbLineFinalized += (_, _) => finalized.TrySetResult();
        capture.ResetAPoint(new GnssPosition(A), new PlotPosition(1, 1));
        for (var north = 1; north <= 8; north++)
        {
            feed.Send(FieldFeed.At(A, north, north % 2 == 0 ? -east : east), 0);
            await Task.Delay(30);
        }

        return (capture, finalized, feed);
    }

    [Fact]
    public async Task StraightPassToTheEndOfTheField_SavesTheLineFromAAlongThePass()
    {
        await using var host = await GnssPluginHost.Load();
        var (capture, finalized, feed) = await Pass(host, 0);
        using (capture)
            await finalized.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Once disposed (its screen closed) the capture no longer follows the fixes.
        var last = capture.CurrentPosition;
        feed.Send(FieldFeed.At(A, 9, 0), 0);
        await Task.Delay(100);
        Assert.Same(last, capture.CurrentPosition);

        var line = Assert.Single(await host.Host.Maps.MapAccess.Storage.TryGetABLines());
        Assert.Equal(ABLineOrientation.BottomLeftToTopLeft, line.Orientation);
        Assert.True(line.PointA.DistanceTo(A).Meters < 0.01);
        Assert.InRange(GeoMath.GetBearing(line.PointA, line.PointB), -0.5, 0.5);
        // B is projected at the field depth: two plots and two alleys.
        Assert.InRange(line.PointA.DistanceTo(line.PointB).Meters, 13.0, 13.2);
    }

    // Fixes 1 m either side of the line spread the bearings from A by about 20 degrees: about 4.5 m off at the far end
    // of the 13 m field, far more than half a plot width (0.76 m), so the capture fails rather than save that line.
    [Fact]
    public async Task PassWanderingMoreThanHalfAPlotWidthAtTheFieldEnd_FailsWithBearingDeviationTooLarge()
    {
        await using var host = await GnssPluginHost.Load();
        var (capture, finalized, _) = await Pass(host, 1);
        using (capture)
            await Wait.Until(() => finalized.Task.IsCompleted || host.Notifications.Any(n => n.Title == "AB Line Capture Failed"));

        Assert.False(finalized.Task.IsCompleted);
        Assert.Contains(host.Notifications, n => n.Message == "Failed to capture AB line. Bearing deviation is too large.");
        Assert.Empty(await host.Host.Maps.MapAccess.Storage.TryGetABLines());
    }
}
