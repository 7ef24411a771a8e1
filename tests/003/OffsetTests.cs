// The GNSS plugin manager offsets the module's positions along the heading, keeps the update-rate and speed
// averages, and stores its settings to JSON that a new host over the same folder loads back.
using ELBELIA.Gnss.Plugin;
using GARRINIX.Positioning;
using Xunit;

namespace Embedded.Tests.Gnss;

[Collection(GnssCollection.Name)]
public sealed class OffsetTests
{
    private const double Lat = 41.751367, Lon = -111.811878;

    /// <summary>The point <paramref name="north" /> / <paramref name="east" /> metres away, on a flat earth.</summary>
    private static (double Lat, double Lon) Flat(double north, double east) =>
        (Lat + north / 6371000 * 180 / Math.PI, Lon + east / (6371000 * Math.Cos(Lat * Math.PI / 180)) * 180 / Math.PI);

    [Theory]
    [InlineData(30, 1)]
    [InlineData(200, 1)]
    [InlineData(30, 3)]
    public async Task Offsets_step_back_and_right_of_the_heading(double heading, int observer)
    {
        await using var host = await GnssPluginHost.Load();
        var manager = host.Attachment.Manager;
        manager.PlotWidth = 100; // cm
        manager.CenterWidthOffset = 150; // cm: 1 m right of the antenna (legacy width = 150 - 1 observer * 100 / 2)
        manager.LengthOffset = -2; // m: behind the antenna
        var offsets = new List<GnssPosition>();
        manager.OffsetPositionReceived += (_, e) => { lock (offsets) offsets.Add(e.Position); };
        var feed = await FieldFeed.Attach(host);

        var fix = feed.Send(Lat, Lon, 2, heading);
        await Wait.Until(() => { lock (offsets) return offsets.Count == 1; }, what: "the offset position");

        var h = heading * Math.PI / 180;
        var right = h + Math.PI / 2;
        var (north, east) = (-2 * Math.Cos(h) + Math.Cos(right), -2 * Math.Sin(h) + Math.Sin(right));
        var expected = Flat(north, east);
        Assert.Equal(expected.Lat, manager.OffsetLatitude, 7); // ~1 cm
        Assert.Equal(expected.Lon, manager.OffsetLongitude, 7);

        // Each further observer sits one plot width (1 m) further right.
        var observerExpected = Flat(north + (observer - 1) * Math.Cos(right), east + (observer - 1) * Math.Sin(right));
        var shifted = manager.ApplyOffset(fix, heading, observer);
        Assert.Equal(observerExpected.Lat, shifted.Latitude, 7);
        Assert.Equal(observerExpected.Lon, shifted.Longitude, 7);
    }

    [Fact]
    public async Task Update_rate_and_speed_average_the_last_ten_positions()
    {
        await using var host = await GnssPluginHost.Load();
        var manager = host.Attachment.Manager;
        var count = 0;
        manager.OffsetPositionReceived += (_, _) => Interlocked.Increment(ref count);
        var feed = await FieldFeed.Attach(host);

        // 12 fixes received 200 ms apart (5 Hz) at 1..12 m/s, then one received 100 ms later (10 Hz).
        var received = DateTime.UtcNow.AddSeconds(-3);
        for (var i = 1; i <= 12; i++)
            feed.Send(Lat + i * 1e-6, Lon, i, stampStepMs: 200, receivedAt: received.AddMilliseconds(200 * i));
        feed.Send(Lat + 13e-6, Lon, 13, stampStepMs: 100, receivedAt: received.AddMilliseconds(2500));
        await Wait.Until(() => count == 13, what: "13 offset positions");

        Assert.Equal(10, manager.UpdateRate, 3);
        Assert.Equal((9 * 5 + 10) / 10.0, manager.AverageUpdateRate, 3);
        Assert.Equal(Enumerable.Range(4, 10).Average(), manager.AverageSpeed.MetersPerSecond, 6);
    }

    [Fact]
    public async Task Settings_are_stored_as_json_and_loaded_by_a_new_host_over_the_same_folder()
    {
        var root = Path.Combine(Path.GetTempPath(), "t003b-" + Guid.NewGuid().ToString("N"));
        var first = await GnssPluginHost.Load(root);
        first.Attachment.Manager.CenterWidthOffset = 42;
        first.Attachment.Manager.LengthOffset = -1.25;
        await first.Attachment.SaveSettings();
        await first.Host.DisposeAsync(); // the folder stays for the second host (that one deletes it)

        var file = Directory.GetFiles(root, "GnssAttachmentSettings.json", SearchOption.AllDirectories).Single();
        Assert.Contains("LengthOffset", File.ReadAllText(file));

        await using var second = await GnssPluginHost.Load(root);
        Assert.Equal(42, second.Attachment.Manager.CenterWidthOffset);
        Assert.Equal(-1.25, second.Attachment.Manager.LengthOffset);
        Assert.True(second.Attachment.Manager.OffsetMigrationPerformed);
    }
}
