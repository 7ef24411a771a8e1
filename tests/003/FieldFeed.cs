// A receiver that hands the GNSS module the positions a test gives it, at once (the emulator's 10 Hz pace would
// make the tests slow). Given to the module with UpdateDevice, as GnssModule.EnableEmulator gives the emulator.
using ELBELIA.Gnss.Plugin;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using GARRINIX.Units;

namespace Embedded.Tests.Gnss;

internal sealed class FieldFeed : Embedded.Tests.Garrinix.GnssTestDoubles.FakeGnssDevice
{
    private DateTime _time = DateTime.UtcNow;

    /// <summary>The feed as the enabled attachment's receiver.</summary>
    public static async Task<FieldFeed> Attach(GnssPluginHost host)
    {
        var feed = new FieldFeed();
        var module = (GnssModule)host.Attachment.GnssModule;
        module.UsingEmulator = true;
        await module.UpdateDevice(feed);
        if (!await host.Host.EnableDevice(host.Attachment))
            throw new InvalidOperationException("the attachment did not enable");
        return feed;
    }

    /// <summary>A fix at <paramref name="point" />, moving on <paramref name="heading" />, 0.1 s after the last one.</summary>
    public GnssPosition Send(Point2D point, double heading, double metersPerSecond = 2)
    {
        _time = _time.AddMilliseconds(100);
        var position = new GnssPosition(_time, point.Y, point.X)
        {
            TrueHeading = heading,
            Speed = new Speed(metersPerSecond),
            FixQuality = FixQuality.GPS,
            SatellitesInFix = 12,
        };
        return Send(position);
    }

    /// <summary>A fix time-stamped <paramref name="stampStepMs" /> after the last one, received <paramref name="receivedAt" /> (now).</summary>
    public GnssPosition Send(double latitude, double longitude, double metersPerSecond, double heading = 0,
        int stampStepMs = 100, DateTime? receivedAt = null)
    {
        _time = _time.AddMilliseconds(stampStepMs);
        return Send(new GnssPosition(_time, latitude, longitude)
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
        Raise(position);
        return position;
    }

    /// <summary>The point <paramref name="north" /> metres north and <paramref name="east" /> metres east of <paramref name="origin" />.</summary>
    public static Point2D At(Point2D origin, double north, double east)
    {
        var p = GeoMath.GetDestinationCoordinate(origin, 0, north);
        return GeoMath.GetDestinationCoordinate(p, 90, east);
    }
}
