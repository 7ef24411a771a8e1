using System.Collections.Concurrent;
using ELBELIA.Alta.Gnss;
using ELBELIA.Devices;
using ELBELIA.Gnss.Plugin;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Embedded.Tests.Gnss;

/// <summary>
/// Distance trips and the additional trip action of the loaded attachment, attached to a grain gauge, while the
/// emulator drives north over a 2 ranges x 1 row field (plots 6.096 m, alleys 0.457 m); and the field observer's trips.
/// </summary>
[Collection(GnssCollection.Name)]
public sealed class TrippingTests
{
    /// <summary>A: the bottom left of the field (the AB line runs north along its left edge).</summary>
    private static readonly GnssPosition PointA = new(41.751367, -111.811878, 1400);

    /// <summary>The host with the field's map active and its AB line saved; the field observer built over it.</summary>
    private static async Task<(GnssPluginHost Host, IFieldObserver Observer)> Field()
    {
        var host = await GnssPluginHost.Load();
        var observer = host.Host.FindPlugin<GnssAttachmentPluginCreator>()!.Services!.GetRequiredService<IFieldObserver>();
        await host.Host.CreateAndActivateMap("field", 2, 1);
        var b = GeoMath.GetDestinationCoordinate(PointA, 0, 13);
        await host.Host.Maps.MapAccess.Storage.SaveABLines(new[]
        {
            new FieldABLine(new Point2D(PointA.Longitude, PointA.Latitude), new Point2D(b.Longitude, b.Latitude),
                ABLineOrientation.BottomLeftToTopLeft, 2, 1)
        });
        await Wait.Until(() => observer.FieldCreator != null, what: "the field observer of the map with an AB line");
        return (host, observer);
    }

    /// <summary>The emulator driving north at 5 m/s from 6 m before the field, <paramref name="east" /> m right of the AB line.</summary>
    private static async Task<NmeaEmulator> Drive(GnssPluginHost host, double east)
    {
        var start = GeoMath.GetDestinationCoordinate(GeoMath.GetDestinationCoordinate(PointA, 90, east), 180, 6);
        var emulator = await host.FeedEmulator(host.Attachment, new ManualEmulatorNavigator(5, 0), new GnssPosition(start.Latitude, start.Longitude, 1400));
        Assert.True(await host.Host.EnableDevice(host.Attachment));
        return emulator;
    }

    [Fact]
    public async Task GrainGauge_TripsEveryTripDistanceInsideEachPlot_RemoteEnterAtTheAlleyCentre()
    {
        var (host, observer) = await Field();
        await using var _ = host;
        var trips = new ConcurrentQueue<bool>();
        observer.Trip += (_, e) => trips.Enqueue(e.IsBoundary);
        var emulator = await Drive(host, 0.762); // the middle of row 1

        // The grain gauge as the host hands it over, in strip mode; tripping every 2.5 m (two trips in a 6.096 m plot)
        // and a remote enter as the additional trip action; a 1 s countdown (clean-out time) on the cycle button.
        var attachment = host.Attachment;
        var gauge = new GrainGageStandIn(host.Host.LoggerFactory);
        await attachment.AttachToCollector(gauge);
        var tripper = (GrainGageDistanceTripper)attachment.DistanceTripper;
        tripper.IsDistanceTripEnabled = true;
        tripper.TripDistance = 2.5;
        attachment.AdditionalTripAction = AdditionalTripAction.RemoteEnter;
        host.Host.CycleButton.CurrentSettings = new ELBELIA.Alta.ViewModels.CountdownCycleSettings { CountdownTime = 1 };

        // Where each trip cycle was sent from (the tripper's trip point as the cycle starts), metres along the track.
        var tripPoints = new ConcurrentQueue<double>();
        var track = GeoMath.GetDestinationCoordinate(PointA, 90, 0.762);
        gauge.CycleStarted += (_, e) =>
        {
            if (!e.FlushCycle)
                tripPoints.Enqueue(
                    GeoMath.GetDistance(track, new Point2D(tripper.TripLongitude, tripper.TripLatitude)).Meters);
        };

        // Entering harvest: collection on, the plugin set up for it, the navigator at the first plot, Start pressed
        // (the harvest screen then shows the cycle button).
        gauge.SetCollection(true);
        await attachment.SetupForCollect();
        host.Host.Navigator.Reset();
        await host.Host.CycleButton.ClickButtonCommand.ExecuteAsync(null);
        host.Host.CycleButton.IsStartVisible = false;
        emulator.Unpause();

        await Wait.Until(() => gauge.TripCycles == 4, 10, "two distance trips in each plot");
        // The field observer trips at the field's bottom, the alley centre and the top; for a grain gauge the first
        // boundary trip only arms the remote enter, the alley centre's sends it, the top's arms it again.
        Assert.Equal(new[] { true, false, true }, trips.ToArray());
        Assert.Equal(1, gauge.RemoteEnters);
        // 2.5 and 5 m into plot 1 (it starts half an alley up, at 0.229 m) and into plot 2 (at 6.782 m), at or just past
        // them (the adjusted position moves 0.15 m a 30 ms step; a late step under load is let pass).
        Assert.Equal(new[] { 2.729, 5.229, 9.282, 11.782 }, tripPoints.ToArray(), (at, sent) => sent > at - 0.05 && sent < at + 0.4);
    }

    [Fact]
    public async Task DrivingInTheTripMarginBesideTheField_TripsAtTheFieldBottomAlleyAndTop()
    {
        var (host, observer) = await Field();
        await using var _ = host;
        var trips = new ConcurrentQueue<bool>();
        observer.Trip += (_, e) => trips.Enqueue(e.IsBoundary);

        // 0.3 m left of the field: inside the trip margin (half a plot width, 0.762 m, beside the field).
        var emulator = await Drive(host, -0.3);
        emulator.Unpause();
        var module = (GnssModule)host.Attachment.GnssModule;
        var beyond = GeoMath.GetDestinationCoordinate(PointA, 0, 15).Latitude;
        await Wait.Until(() => module.Latitude > beyond, 8, "the drive past the field");

        Assert.Equal(new[] { true, false, true }, trips.ToArray());
    }
}
