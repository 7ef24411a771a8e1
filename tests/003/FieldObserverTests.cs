using System.Collections.Concurrent;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Gnss.Plugin;
using GARRINIX;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Embedded.Tests.Gnss;

/// <summary>The field observer of the loaded attachment plugin over a map that holds an AB line and plot dimensions.</summary>
[Collection(GnssCollection.Name)]
public sealed class FieldObserverTests
{
    /// <summary>A (bottom left of a 2 ranges x 1 row field) and B, 13 m north of it.</summary>
    private static readonly GnssPosition PointA = new(41.751367, -111.811878, 1400);

    /// <summary>Saves an AB line running north from <see cref="PointA" /> over the active map (its plot dimensions are the map's).</summary>
    private static async Task SaveNorthAbLine(GnssPluginHost host, int ranges, int rows)
    {
        var b = GeoMath.GetDestinationCoordinate(PointA, 0, ranges * 6.5);
        await host.Host.Maps.MapAccess.Storage.SaveABLines(new[]
        {
            new FieldABLine(new Point2D(PointA.Longitude, PointA.Latitude), new Point2D(b.Longitude, b.Latitude),
                ABLineOrientation.BottomLeftToTopLeft, ranges, rows)
        });
    }

    [Fact]
    public async Task EmulatorDrivingNorthOverTwoPlots_RaisesFieldAndPlotEntryAndExitInOrder()
    {
        await using var host = await GnssPluginHost.Load();
        var plugin = host.Host.FindPlugin<GnssAttachmentPluginCreator>()!;
        var observer = plugin.Services!.GetRequiredService<IFieldObserver>();
        await host.Host.CreateAndActivateMap("field", 2, 1);
        await SaveNorthAbLine(host, 2, 1);
        await Wait.Until(() => observer.FieldCreator != null, what: "the field observer of the map with an AB line");

        var events = new ConcurrentQueue<string>();
        observer.FieldEntered += (_, _) => events.Enqueue("field entered");
        observer.FieldExited += (_, _) => events.Enqueue("field exited");
        observer.PlotEntered += (_, e) => events.Enqueue($"entered {e.CurrentPlot?.Range},{e.CurrentPlot?.Row}");
        observer.PlotExited += (_, e) => events.Enqueue($"exited {e.CurrentPlot?.Range},{e.CurrentPlot?.Row}");

        // In the middle of row 1 (0.76 m right of the AB line), 6 m before the field, northwards at 8 m/s.
        var start = GeoMath.GetDestinationCoordinate(GeoMath.GetDestinationCoordinate(PointA, 90, 0.762), 180, 6);
        var emulator = await host.FeedEmulator(host.Attachment, new ManualEmulatorNavigator(8, 0), new GnssPosition(start.Latitude, start.Longitude, 1400));
        Assert.True(await host.Host.EnableDevice(host.Attachment));
        emulator.Unpause();

        await Wait.Until(() => events.Contains("field exited"), 8, "the field exit");
        Assert.Equal(new[] { "field entered", "entered 1,1", "exited 1,1", "entered 2,1", "exited 2,1", "field exited" },
            events.ToArray());
    }

    /// <summary>No edge of a plot in the field is the edge of a plot outside it.</summary>
    [Fact]
    public void Edges_of_a_plot_outside_the_field_match_none_inside_it()
    {
        var b = GeoMath.GetDestinationCoordinate(PointA, 0, 13);
        var line = new FieldABLine(new Point2D(PointA.Longitude, PointA.Latitude), new Point2D(b.Longitude, b.Latitude),
            ABLineOrientation.BottomLeftToTopLeft, 2, 1);
        var helper = new FieldGeometryHelper(new FieldCreator(new MapSize(2, 1), new PlotDimension(2, 1.5, 6, 0.5), new[] { line }));

        Assert.False(helper.IsSameEdge(new PlotPosition(2, 1), Edge.Top, new PlotPosition(3, 1), Edge.Bottom));
    }
}
