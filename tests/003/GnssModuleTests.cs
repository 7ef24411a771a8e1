// The GNSS module hands the positions of its receiver to its subscribers (worker thread) and its data watchdog
// marks the fix lost when the data stops.
using ELBELIA.Gnss.Plugin;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using GARRINIX.Units;
using Xunit;

namespace Embedded.Tests.Gnss;

[Collection(GnssCollection.Name)]
public sealed class GnssModuleTests
{
    [Fact]
    public async Task Positions_from_the_receiver_reach_subscribers_in_order_and_a_repeat_is_not_republished()
    {
        await using var host = await GnssPluginHost.Load();
        var feed = await FieldFeed.Attach(host);
        var module = (GnssModule)host.Attachment.GnssModule;
        var received = new List<GnssPosition>();
        module.GnssPositionReceived += (_, e) => { lock (received) received.Add(e.Position); };

        var sent = Enumerable.Range(0, 3).Select(i => feed.Send(41.75 + i * 1e-5, -111.81, 2)).ToList();
        await Wait.Until(() => { lock (received) return received.Count == 3; }, what: "three positions");
        feed.Send(sent[2]); // the same fix again: same place, speed, heading and time stamp
        sent.Add(feed.Send(41.75 + 3e-5, -111.81, 2));
        await Wait.Until(() => { lock (received) return received.Count >= 4; }, what: "the fourth position");

        lock (received)
            Assert.Equal(sent, received);
        Assert.Equal(41.75 + 3e-5, module.Latitude, 9);
        Assert.Equal(FixQuality.GPS, module.FixQuality);
    }

    [Fact]
    public async Task Data_watchdog_marks_the_fix_lost_when_positions_stop()
    {
        await using var host = await GnssPluginHost.Load();
        var feed = await FieldFeed.Attach(host);
        var module = (GnssModule)host.Attachment.GnssModule;

        // Two fixes 400 ms apart (2.5 Hz): the watchdog is due after three intervals (1.2 s), the data is late after
        // one interval + 0.5 s (0.9 s).
        feed.Send(41.75, -111.81, 2, stampStepMs: 400);
        feed.Send(41.75001, -111.81, 2, stampStepMs: 400);
        Assert.Equal(2.5, module.ReceiverUpdateRate, 6);
        Assert.Equal(FixQuality.GPS, module.FixQuality);

        await Wait.Until(() => module.FixQuality == FixQuality.Invalid, 3, "the data watchdog");
        Assert.Equal(0, module.ReceiverUpdateRate);
        Assert.Equal(FixType.Unknown, module.FixType);
        Assert.Contains(host.Log, l => l.Contains("Failed to receive GNSS data in the expected time"));
    }
}
