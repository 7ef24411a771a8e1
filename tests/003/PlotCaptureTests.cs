using ELBELIA.Devices;
using ELBELIA.Gnss.Plugin;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using Xunit;

namespace Embedded.Tests.Gnss;

/// <summary>Plot position capture by the loaded attachment attached to a plot collector, through the collector hooks.</summary>
[Collection(GnssCollection.Name)]
public sealed class PlotCaptureTests
{
    private static readonly Point2D Origin = new(-111.811878, 41.751367);

    /// <summary>The attachment (positions fed directly) attached to a collector with collection on.</summary>
    private static async Task<(GnssPluginHost Host, FieldFeed Feed, GrainGageStandIn Collector, Func<int> Delivered)> Collecting()
    {
        var host = await GnssPluginHost.Load();
        var feed = await FieldFeed.Attach(host);
        var delivered = 0;
        host.Attachment.GnssModule.GnssPositionReceived += (_, _) => Interlocked.Increment(ref delivered);
        var collector = new GrainGageStandIn(host.Host.LoggerFactory);
        await host.Attachment.AttachToCollector(collector);
        collector.SetCollection(true);
        return (host, feed, collector, () => Volatile.Read(ref delivered));
    }

    /// <summary>Sends a fix and waits until the module has handed it to its listeners.</summary>
    private static async Task<GnssPosition> Fix(FieldFeed feed, Func<int> delivered, double north)
    {
        var before = delivered();
        var position = feed.Send(FieldFeed.At(Origin, north, 0), 0);
        await Wait.Until(() => delivered() > before, what: "the fix at the listeners");
        // The plot trackers take the fix after the module's listeners (offset position): let them settle.
        await Task.Delay(100);
        return position;
    }

    [Fact]
    public async Task PlotEvents_CycleValueIsTheFixAtCycleStart_PlotValueAveragesTheFixesBetweenStartAndEnd()
    {
        var (host, feed, collector, delivered) = await Collecting();
        await using var _ = host;
        var attachment = host.Attachment;
        var source = ((GnssModule)attachment.GnssModule).PositionDatasource;
        Assert.Equal(GnssCollectionType.PlotEvents, attachment.CollectionType);
        Assert.True(attachment.IsTracking);

        var start = await Fix(feed, delivered, 0);
        collector.IsPlotInProgress = true;
        await attachment.PrePlotHook(1, 1, 0);
        await attachment.PreCycleHook(1, 1, 0, false);
        var cycle = attachment.GetCycleValue(source, 1, 1, 1, 1);
        for (var north = 1; north <= 4; north++)
            await Fix(feed, delivered, north);
        await attachment.PostPlotHook(1, 1, 1);
        collector.IsPlotInProgress = false;
        await Fix(feed, delivered, 10);

        var plot = Assert.IsType<PositionPlotValue>(attachment.GetPlotValue(source, 1, 1, 1, 1));
        Assert.Same(start, cycle.Value);
        Assert.Same(start, plot.StartPosition);
        Assert.True(plot.EndPosition!.DistanceTo(FieldFeed.At(Origin, 4, 0)).Meters < 0.01);
        // The average of the fixes at 1 to 4 m: 2.5 m north of the origin.
        Assert.True(plot.AveragedPosition!.DistanceTo(FieldFeed.At(Origin, 2.5, 0)).Meters < 0.01, plot.AveragedPosition.ToString());

        // The next plot starts afresh once the collector completes this one.
        await attachment.CompletePlot(1, 1, 1);
        Assert.Null(((PositionPlotValue)attachment.GetPlotValue(source, 1, 1, 1, 2)!).StartPosition);
    }

    [Fact]
    public async Task EnterPress_EachPressClosesAPlotAtTheCurrentFix()
    {
        var (host, feed, collector, delivered) = await Collecting();
        await using var _ = host;
        var attachment = host.Attachment;
        collector.SetCollection(false);
        attachment.CollectionType = GnssCollectionType.EnterPress;
        collector.SetCollection(true);
        var source = ((GnssModule)attachment.GnssModule).PositionDatasource;

        for (var north = 0; north <= 2; north++)
            await Fix(feed, delivered, north);
        await attachment.HandleEnterPress();
        await Fix(feed, delivered, 3);

        var plot = Assert.IsType<PositionPlotValue>(attachment.GetPlotValue(source, 1, 1, 1, 1));
        Assert.True(plot.EndPosition!.DistanceTo(FieldFeed.At(Origin, 2, 0)).Meters < 0.01);
        Assert.True(plot.AveragedPosition!.DistanceTo(FieldFeed.At(Origin, 1, 0)).Meters < 0.01, plot.AveragedPosition.ToString());
    }
}
