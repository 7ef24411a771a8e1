// Planting: the emulator drives the GNSS attachment north over a map's plots (AB line) while the cone collects; the
// controller fires the cone and splitter gates the cone start lead time ahead of each plot and closes them at its end,
// and notifies plot start and completion; a remote enter from the cab aborts the plot and planting resumes at the next
// one; a pass back into the last planted plot plants it again; without GNSS a click on the host's cycle button plants
// and completes a plot, and the cycle button's abort request cycles or asks to abort the plot being planted.
using System.Collections.Concurrent;
using DorneBex.Mvvm.Notification;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Cone.Properties;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using ELBELIA.Gnss.Plugin;
using Embedded.Tests.Gnss;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using Xunit;

namespace Embedded.Tests.Cone;

[Collection(GnssCollection.Name)]
public sealed class PlantingTests
{
    /// <summary>A: the bottom left of the field; the AB line runs north from it.</summary>
    private static readonly GnssPosition PointA = new(41.751367, -111.811878, 1400);

    private const double Speed = 4;

    /// <summary>The host's default plot length and alley (CreateAndActivateMap).</summary>
    private const double PlotLength = 6.096, Alley = 0.4572;

    /// <summary>
    /// The cone with the GNSS attachment attached and collecting over a map of <paramref name="ranges" /> x 1 plots; the
    /// emulator 6 m south of A heading north at <see cref="Speed" />, paused. Gate changes are recorded with how far the
    /// last fix was from A along the line.
    /// </summary>
    private static async Task<(ConeHost Cone, NmeaEmulator Emulator, ConcurrentQueue<string> Events)> Planting(int ranges, int coneLeadMs)
    {
        var cone = await ConeHost.Load();
        var host = cone.Host;
        await host.CreateAndActivateMap("field", ranges, 1);
        var b = GeoMath.GetDestinationCoordinate(PointA, 0, ranges * 6.5);
        await host.Maps.MapAccess.Storage.SaveABLines([new FieldABLine(new Point2D(PointA.Longitude, PointA.Latitude),
            new Point2D(b.Longitude, b.Latitude), ABLineOrientation.BottomLeftToTopLeft, ranges, 1)]);
        var observer = ((IGnssPlugin)cone.Gnss.Attachment).FieldObserver;
        await Wait.Until(() => observer.FieldCreator != null, what: "the field of the map's AB line");

        var device = cone.Cone;
        await device.ConeStartLeadTimeProperty.SetValueAsync(coneLeadMs);
        var events = new ConcurrentQueue<string>();
        GnssPosition? last = null;
        observer.PositionReceived += (_, e) => last = e.Position;
        double Along() => last is null ? double.NaN : GeoMath.GetDistance(PointA, last).Meters * (last.Latitude < PointA.Latitude ? -1 : 1);
        device.ConeActuator.StateChanged += (_, _) =>
        {
            if (device.ConeActuator.IsOn || device.ConeActuator.IsOff)
                events.Enqueue($"cone {(device.ConeActuator.IsOn ? "on" : "off")} {Along():F2}");
        };
        device.AlleyActuator.StateChanged += (_, _) =>
        {
            if (device.AlleyActuator.IsOn || device.AlleyActuator.IsOff)
                events.Enqueue($"alley {(device.AlleyActuator.IsOn ? "on" : "off")} {Along():F2}");
        };
        device.PlotStarted += (_, _) => events.Enqueue($"started {cone.Controller.LastGpsPlotStarted}");
        device.PlotCompleted += (_, _) => events.Enqueue($"completed {cone.Controller.LastGpsPlotStarted}");

        await device.AttachDevice(cone.Gnss.Attachment);
        device.CollectionMode = CollectionMode.Target;
        await device.StartCollection();

        var start = GeoMath.GetDestinationCoordinate(GeoMath.GetDestinationCoordinate(PointA, 90, 0.762), 180, 6);
        var emulator = await cone.Gnss.FeedEmulator(cone.Gnss.Attachment, new ManualEmulatorNavigator(Speed, 0),
            new GnssPosition(start.Latitude, start.Longitude, 1400));
        Assert.True(await host.EnableDevice(cone.Gnss.Attachment));
        return (cone, emulator, events);
    }

    private static double Value(string e) => double.Parse(e.Split(' ')[^1]);

    [Fact]
    public async Task DrivingOverTwoPlots_FiresTheGatesTheLeadTimeAhead_AndNotifiesEachPlot()
    {
        var (cone, emulator, events) = await Planting(2, 500);
        await using var _ = cone;
        await cone.Cone.EnableAlleyMarkerProperty.SetValueAsync(true);
        await cone.Cone.AlleyMarkerStartLeadTimeProperty.SetValueAsync(200);
        await cone.Cone.AlleyMarkerStopLeadTimeProperty.SetValueAsync(100);
        emulator.Unpause();
        await Wait.Until(() => events.Count(e => e.StartsWith("cone off")) >= 2, 10, "two plots planted");

        var gates = events.Where(e => e.StartsWith("cone")).ToArray();
        var alley = events.Where(e => e.StartsWith("alley")).ToArray();
        Assert.Equal(new[] { "on", "off", "on", "off" }, gates.Take(4).Select(e => e.Split(' ')[1]));
        // 500 ms at 4 m/s: 2 m before each plot's start (A + half an alley, then a plot and an alley on), within a fix (0.4 m).
        var lead = Speed * 0.5;
        Assert.InRange(Value(gates[0]), Alley / 2 - lead - 0.45, Alley / 2 - lead + 0.45);
        Assert.InRange(Value(gates[2]), Alley * 1.5 + PlotLength - lead - 0.45, Alley * 1.5 + PlotLength - lead + 0.45);
        // The alley marker: on 200 ms (0.8 m) before the alley after plot 1, off 100 ms (0.4 m) before plot 2.
        Assert.Equal(new[] { "on", "off" }, alley.Take(2).Select(e => e.Split(' ')[1]));
        Assert.InRange(Value(alley[0]), Alley / 2 + PlotLength - 0.8 - 0.45, Alley / 2 + PlotLength - 0.8 + 0.45);
        Assert.InRange(Value(alley[1]), Alley * 1.5 + PlotLength - 0.4 - 0.45, Alley * 1.5 + PlotLength - 0.4 + 0.45);
        Assert.Equal(new[] { "started 1,1", "completed 1,1", "started 2,1", "completed 2,1" },
            events.Where(e => e.StartsWith("started") || e.StartsWith("completed")).Take(4).Select(e => e.Replace("(", "").Replace(")", "")));
    }

    [Fact]
    public async Task RemoteEnterWhilePlanting_AbortsThePlot_ResumeGoesOnWithTheNextPlot()
    {
        var (cone, emulator, events) = await Planting(2, 150);
        await using var _ = cone;
        var asked = new ConcurrentQueue<string>();
        NotificationCenter.Answer = record =>
        {
            asked.Enqueue(record.Title);
            return record.Actions.FirstOrDefault(a => a.Text == Resources.Abort || a.Text == Resources.Resume_Planting);
        };
        try
        {
            emulator.Unpause();
            await Wait.Until(() => events.Any(e => e.StartsWith("started")), 10, "the first plot");
            cone.Controller.WhenRawCanDataReceived(this, new CanDataReceivedEventArgs(
                new CanData((byte)WellKnownCommand.RemoteEnterButtonPress, 0, WellKnownAddress.CabMaster, 0, [])));
            await Wait.Until(() => events.Any(e => e.StartsWith("completed")), 5, "the aborted plot");
            await Wait.Until(() => cone.Cone.ConeActuator.IsOff, what: "the cone gate closed by the abort");
            await Wait.Until(() => events.Count(e => e.StartsWith("completed")) >= 2, 10, "the next plot");
        }
        finally
        {
            NotificationCenter.Answer = null;
        }

        Assert.Equal(new[] { Resources.Abort_Planting_, Resources.Aborted_Planting_Cycle }, asked.Take(2));
        Assert.Equal(new[] { "started 1,1", "completed 1,1", "started 2,1", "completed 2,1" },
            events.Where(e => e.StartsWith("started") || e.StartsWith("completed")).Take(4).Select(e => e.Replace("(", "").Replace(")", "")));
    }

    [Fact]
    public async Task APassBackIntoTheLastPlantedPlot_PlantsItAgain()
    {
        var (cone, emulator, events) = await Planting(1, 150);
        await using var _ = cone;
        emulator.Unpause();
        await Wait.Until(() => events.Any(e => e.StartsWith("completed")), 10, "the plot planted");
        var beyond = GeoMath.GetDestinationCoordinate(PointA, 0, 8).Latitude;
        await Wait.Until(() => emulator.Position.Latitude > beyond, 10, "out of the field");
        ((ManualEmulatorNavigator)emulator.Navigator).Heading = 180;
        await Wait.Until(() => events.Count(e => e.StartsWith("started")) == 2, 10, "the plot planted on the way back");
    }

    [Fact]
    public async Task CycleButtonAbortRequest_CyclesWithoutAPlot_AsksToAbortThePlotBeingPlanted()
    {
        await using var cone = await ConeHost.Load();
        var device = cone.Cone;
        device.CollectionMode = CollectionMode.Target;
        await device.StartCollection();
        var asked = new ConcurrentQueue<string>();
        NotificationCenter.Answer = record =>
        {
            asked.Enqueue(record.Title);
            return record.Actions.FirstOrDefault(a => a.Text == Resources.Abort);
        };
        try
        {
            cone.Host.CycleButton.RequestAbort();
            await Wait.Until(() => device.IsCycling && device.ConeActuator.IsOn, what: "the plot planting");
            cone.Host.CycleButton.RequestAbort();
            await Wait.Until(() => !device.IsCycling && device.ConeActuator.IsOff, what: "the plot aborted");
        }
        finally
        {
            NotificationCenter.Answer = null;
        }

        Assert.Equal(Resources.Abort_Planting_, asked.First());
    }

    [Fact]
    public async Task CycleButtonClick_WithoutGnss_PlantsAPlotAndCompletesIt()
    {
        await using var cone = await ConeHost.Load();
        var device = cone.Cone;
        device.CollectionMode = CollectionMode.Target;
        await device.StartCollection();
        // Harvest started: the harvest screen shows the cycle button instead of Start.
        var button = cone.Host.CycleButton;
        button.IsStartVisible = false;

        await button.ClickButtonCommand.ExecuteAsync(null);
        await Wait.Until(() => device.IsCycling && device.ConeActuator.IsOn && device.SplitterActuator.IsOn, what: "the plot planting");
        await button.ClickButtonCommand.ExecuteAsync(null);
        await Wait.Until(() => !device.IsCycling && device.ConeActuator.IsOff && device.SplitterActuator.IsOff, what: "the plot completed");
    }
}
