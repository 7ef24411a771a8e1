// N2: the GNSS module hands the positions of its receiver to its subscribers (worker thread) and its data watchdog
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
        var feed = await StampedFeed.Attach(host);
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
        var feed = await StampedFeed.Attach(host);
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

/// <summary>A receiver that hands the module the given fixes at once, stamped as received now.</summary>
internal sealed class StampedFeed : IGnssDevice
{
    private DateTime _stamp = DateTime.UtcNow;

    public FixQuality FixQuality => FixQuality.GPS;
    public FixType FixType => FixType.ThreeDimensional;
    public bool IsEnabled { get; private set; }
    public GnssPosition Position { get; private set; } = null!;
    public GnssSatelliteInfo? SatelliteInfo => null;
    public GnssPositionStatus Status => IsEnabled ? GnssPositionStatus.Ready : GnssPositionStatus.Disabled;

    public void Disable() => IsEnabled = false;
    public Task DisableAsync() { Disable(); return Task.CompletedTask; }
    public void Enable() => IsEnabled = true;
    public Task EnableAsync() { Enable(); return Task.CompletedTask; }

    public event EventHandler<GnssDeviceErrorEventArgs>? Error;
    public event EventHandler<GnssFixQualityChangedEventArgs>? GnssFixQualityChanged;
    public event EventHandler<GnssPositionReceivedEventArgs>? GnssPositionReceived;
    public event EventHandler<GnssPositionStatusChangedEventArgs>? GnssPositionStatusChanged;
    public event EventHandler<GnssSatelliteInfoReceivedEventArgs>? GnssSatelliteInfoReceived;

    /// <summary>The feed as the enabled attachment's receiver (as GnssModule.EnableEmulator gives the emulator).</summary>
    public static async Task<StampedFeed> Attach(GnssPluginHost host)
    {
        var feed = new StampedFeed();
        var module = (GnssModule)host.Attachment.GnssModule;
        module.UsingEmulator = true;
        await module.UpdateDevice(feed);
        Assert.True(await host.Host.EnableDevice(host.Attachment));
        return feed;
    }

    /// <summary>A fix time-stamped <paramref name="stampStepMs" /> after the last one, received <paramref name="receivedAt" /> (now).</summary>
    public GnssPosition Send(double latitude, double longitude, double metersPerSecond, double heading = 0,
        int stampStepMs = 100, DateTime? receivedAt = null)
    {
        _stamp = _stamp.AddMilliseconds(stampStepMs);
        return Send(new GnssPosition(_stamp, latitude, longitude)
        {
            TrueHeading = heading,
            Speed = new Speed(metersPerSecond),
            FixQuality = FixQuality.GPS,
            SatellitesInFix = 12,
            ReceiveTime = receivedAt ?? DateTime.UtcNow,
        });
    }

    public GnssPosition Send(GnssPosition position)
    {
        Position = position;
        GnssPositionReceived?.Invoke(this, new GnssPositionReceivedEventArgs(position));
        return position;
    }
}
