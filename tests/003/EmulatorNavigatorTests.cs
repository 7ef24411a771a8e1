// The emulator moves the position as its navigator says (manual, serpentine over the map's AB line, waypoints),
// and the actions behind the emulator keys (reset, fix-quality cycle, speed change, nudge) change what reaches the
// GNSS module. The key handler itself takes WPF key types, so the actions are run as it runs them.
using ELBELIA.Alta.Gnss;
using ELBELIA.Gnss.Plugin;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using Xunit;

namespace Embedded.Tests.Gnss;

[Collection(GnssCollection.Name)]
public sealed class EmulatorNavigatorTests
{
    private static readonly GnssPosition Start = new(41.751367, -111.811878, 1400);

    private static double Metres(Point2D a, Point2D b) => GeoMath.GetDistance(a, b).Meters;

    [Fact]
    public async Task Manual_navigator_drives_the_module_and_the_key_actions_change_what_it_emits()
    {
        await using var host = await GnssPluginHost.Load();
        var navigator = new ManualEmulatorNavigator(5, 90);
        var emulator = await host.FeedEmulator(host.Attachment, navigator, Start);
        var module = (GnssModule)host.Attachment.GnssModule;
        Assert.True(await host.Host.EnableDevice(host.Attachment));
        Point2D Here() => new GnssPosition(module.Latitude, module.Longitude);

        // Paused it reports the start; running it drives east at 5 m/s.
        await Wait.Until(() => module.Position != null && Metres(Here(), Start) < 0.01, what: "the start position");
        emulator.Unpause();
        await Wait.Until(() => Metres(Here(), Start) > 2, what: "the emulator moving");
        Assert.Equal(90, GeoMath.GetBearing(Start, Here()), 1);
        Assert.Equal(5, module.Speed, 1);

        // F4: the next fix quality in the cycle.
        emulator.EmulatedFixQuality = FixQuality.RTK;
        await Wait.Until(() => module.FixQuality == FixQuality.RTK, what: "the RTK fix");

        // F11/F12: the navigator's speed; at 0 it stands.
        navigator.Speed = 0;
        await Wait.Until(() => module.Speed == 0, what: "speed 0");
        var stopped = Here();
        await Task.Delay(300);
        Assert.True(Metres(Here(), stopped) < 0.01);

        // Ctrl+Up: 1.5 m north.
        emulator.Position = GeoMath.GetDestinationCoordinate(emulator.Position, 0, 1.5);
        await Wait.Until(() => Math.Abs(Metres(Here(), stopped) - 1.5) < 0.01, what: "the nudge north");
        Assert.Equal(0, GeoMath.GetBearing(stopped, Here()), 1);

        // F5: reset to a position pauses there and resets the navigator's heading.
        navigator.Speed = 5;
        await emulator.Reset(Start);
        await Wait.Until(() => Metres(Here(), Start) < 0.01, what: "the reset position");
        Assert.Equal(NmeaEmulator.NmeaEmulatorState.Paused, emulator.State);
        Assert.Equal(0, navigator.Heading);
        await Wait.Until(() => module.Speed == 0, what: "speed 0 while paused");
    }

    [Fact]
    public async Task Serpentine_navigator_drives_passes_over_the_active_maps_ab_line()
    {
        await using var host = await GnssPluginHost.Load();
        var plugin = host.Host.FindPlugin<GnssAttachmentPluginCreator>()!;
        host.Attachment.Manager.CenterWidthOffset = 0;
        host.Attachment.Manager.LengthOffset = 0;
        await host.Host.CreateAndActivateMap("field", 2, 2); // plots 6.096 m x 152.4 cm, alleys 457.2 mm
        var b = GeoMath.GetDestinationCoordinate(Start, 0, 13);
        await host.Host.Maps.MapAccess.Storage.SaveABLines(new[]
        {
            new FieldABLine(new Point2D(Start.Longitude, Start.Latitude), new Point2D(b.Longitude, b.Latitude),
                ABLineOrientation.BottomLeftToTopLeft, 2, 2)
        });
        var navigator = await SerpentineEmulatorNavigator.Create(plugin.Services!, Start);
        navigator.Speed = 1;

        // One observer: a pass per row, from half a plot length before the field, half a row right of the line,
        // to half a plot length past it (2 ranges x (6.096 + 0.4572) m), then over one row and back; the pattern
        // is queued again, so it heads west to the first pass after the last.
        var first = GeoMath.GetDestinationCoordinate(GeoMath.GetDestinationCoordinate(Start, 180, 3.048), 90, 0.762);
        var top = GeoMath.GetDestinationCoordinate(first, 0, 2 * 6.5532 + 6.096);
        var second = GeoMath.GetDestinationCoordinate(top, 90, 1.524);

        var track = new List<(GnssPosition Position, double Heading)>();
        GnssPosition position = Start;
        for (var i = 0; i < 44; i++)
        {
            var (next, speed, heading) = navigator.Update(1, position);
            Assert.Equal(1, speed);
            track.Add((next, heading));
            position = next;
        }

        var headings = track.Select(t => Math.Round(t.Heading) % 360).Distinct().ToList();
        Assert.Equal(new[] { Math.Round(GeoMath.GetBearing(Start, first)), 0, 90, 180, 270 }, headings);
        Assert.All(track.Where(t => Math.Round(t.Heading) % 360 == 0), t => Assert.Equal(first.Longitude, t.Position.Longitude, 7));
        Assert.All(track.Where(t => Math.Round(t.Heading) == 180), t => Assert.Equal(second.Longitude, t.Position.Longitude, 7));
        Assert.Equal(top.Latitude, track.Max(t => t.Position.Latitude), 7);
    }

    [Fact]
    public void Waypoint_navigator_carries_the_leftover_distance_past_a_waypoint_and_stops_at_the_last()
    {
        var navigator = new WaypointEmulatorNavigator { Speed = 2 };
        Assert.Same(Start, navigator.Update(1, Start).Item1); // no waypoints: it stays

        var east = GeoMath.GetDestinationCoordinate(Start, 90, 3);
        var north = GeoMath.GetDestinationCoordinate(east, 0, 3);
        navigator.Waypoints.Enqueue(east);
        navigator.Waypoints.Enqueue(north);
        var reached = new List<GnssPosition>();
        navigator.WaypointReached += (_, e) => reached.Add(e.Waypoint);

        var (p, _, heading) = navigator.Update(1, Start);
        Assert.True(Metres(p, GeoMath.GetDestinationCoordinate(Start, 90, 2)) < 0.001);
        Assert.Equal(90, heading, 3);

        (p, _, heading) = navigator.Update(1, p); // 1 m to the corner, 1 m on north
        Assert.True(Metres(p, GeoMath.GetDestinationCoordinate(east, 0, 1)) < 0.001);
        Assert.Equal(0, heading % 360, 3);
        Assert.Equal(new[] { east }, reached);

        (p, _, _) = navigator.Update(5, p); // 10 m budget, 2 m left to the last waypoint
        Assert.Same(north, p);
        Assert.Equal(new[] { east, north }, reached);
        Assert.Empty(navigator.Waypoints);
    }
}
