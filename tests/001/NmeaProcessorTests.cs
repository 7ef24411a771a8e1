// Bytes given to the NMEA processor come out as position, fix quality, status and satellite events.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging.Abstractions;
using static Embedded.Tests.Garrinix.NmeaText;
using Xunit;
using static Embedded.Tests.Garrinix.GnssTestDoubles;

namespace Embedded.Tests.Garrinix;

public class NmeaProcessorTests
{
    [Fact]
    public void Bytes_become_position_fix_status_and_satellite_events()
    {
        // This device has no data provider; bytes are handed straight to ProcessRawNmeaData.
        var device = new NmeaGnssDevice(NullLogger.Instance);
        var statuses = new List<GnssPositionStatus>();
        var fixChanges = new List<(FixQuality, FixType)>();
        var satellites = new List<GnssSatelliteInfo>();
        var checksumFailed = new List<string>();
        var parseFailed = new List<string>();
        var received = new List<string>();
        var ggaCount = 0;
        var positions = new BlockingCollection<GnssPosition>();
        device.GnssPositionStatusChanged += (_, e) => statuses.Add(e.Status);
        device.GnssFixQualityChanged += (_, e) => fixChanges.Add((e.FixQuality, e.FixType));
        device.GnssSatelliteInfoReceived += (_, e) => satellites.Add(e.GnssSatelliteInfo);
        device.NmeaChecksumFailed += (_, e) => checksumFailed.AddRange(e.NmeaStrings);
        device.NmeaParseFailed += (_, e) => parseFailed.AddRange(e.NmeaStrings);
        device.NmeaReceived += (_, e) => received.AddRange(e.NmeaStrings);
        device.GgaReceived += (_, _) => ggaCount++;
        device.GnssPositionReceived += (_, e) => positions.Add(e.Position);

        device.Enable();
        // Six valid sentences, one with a wrong checksum and one line that is not NMEA.
        var bytes = Encoding.ASCII.GetBytes(
            Line("GPGGA,120000.00,4807.038,N,01131.000,E,2,08,0.9,545.4,M,46.9,M,,")
            + Line("GPGSA,A,3,04,05,09,12,24,,,,,,,,2.5,1.3,2.1")
            + Line("GPGSV,1,1,04,04,40,083,46,05,17,308,41,09,07,344,39,12,22,228,45")
            + Line("GPVTG,054.7,T,034.4,M,005.5,N,010.2,K")
            + Line("GPRRE,4,04,0.3,05,-0.2,09,0.1,12,-0.1,1.2,2.3")
            + "$GPGGA,120000.50,4807.038,N,01131.000,E,2,08,0.9,545.4,M,46.9,M,,*00\r\n"
            + "hello\r\n"
            // The next epoch closes the first one, which then comes out as a position.
            + Line("GPGGA,120001.00,4807.040,N,01131.000,E,2,08,0.9,545.4,M,46.9,M,,"));
        device.ProcessRawNmeaData(new GnssDataReceivedEventArgs(bytes));

        // Only the first epoch is closed, so exactly one position is expected.
        var position = positions.Next();
        device.Disable();

        Assert.Equal(new TimeSpan(12, 0, 0), position.TimeStamp!.Value.TimeOfDay);
        // The field is degrees and minutes: 4807.038 is 48° plus 7.038′, and 7.038 / 60 = 0.1173,
        // giving 48.1173.
        Assert.Equal(48 + 7.038 / 60, position.Latitude, 9);
        Assert.Equal(11 + 31.0 / 60, position.Longitude, 9);
        Assert.Equal((545.4, 46.9), (position.SeaLevelAltitude, position.GeoidalAltitude!.Value));
        Assert.Equal((FixQuality.DGPS, FixType.ThreeDimensional), (position.FixQuality, position.FixType));
        Assert.Equal(10.2, position.Speed!.Value.KilometersPerHour, 9);
        Assert.Equal((54.7, 34.4), (position.TrueHeading!.Value, position.MagneticHeading!.Value));
        Assert.Equal((2.5, 1.3, 2.1), (position.Accuracy.PositionalDilution!.Value, position.Accuracy.HorizontalDilution!.Value,
            position.Accuracy.VerticalDilution!.Value));
        Assert.Equal((1.2, 2.3), (position.Accuracy.EstimatedHorizontalError!.Value, position.Accuracy.EstimatedVerticalError!.Value));
        // PRN 24 is used in the fix but not in view; it still counts.
        Assert.Equal(5, position.SatellitesInFix);
        Assert.Same(position, device.Position);

        Assert.Equal(new[] { (FixQuality.DGPS, FixType.ThreeDimensional) }, fixChanges);
        var satelliteInfo = Assert.Single(satellites);
        Assert.Equal(4, satelliteInfo.NumberOfSatellitesInView);
        Assert.Equal(new[] { 4, 5, 9, 12, 24 }, satelliteInfo.SatellitesInFix.Select(s => s.Id));
        // Enable gives Initializing, then NoData follows, and Disable gives Disabled. No other
        // status change is expected.
        Assert.Equal(new[] { GnssPositionStatus.Initializing, GnssPositionStatus.NoData, GnssPositionStatus.Disabled }, statuses);
        // The counted GGA times are one second apart. The 120000.50 sentence fails its checksum
        // and does not count.
        Assert.Equal(ReceiverUpdateRates.One, device.EstimatedUpdateRate);

        // The six valid sentences only; the bad checksum and "hello" are not counted as received.
        Assert.Equal(6, received.Count);
        Assert.Equal(2, ggaCount);
        // The failing sentence is reported without its line ending.
        Assert.Equal("$GPGGA,120000.50,4807.038,N,01131.000,E,2,08,0.9,545.4,M,46.9,M,,*00", Assert.Single(checksumFailed));
        Assert.Equal("hello", Assert.Single(parseFailed));
    }

    [Fact]
    public void Synchronized_device_times_positions_from_clock_offset_and_pulse()
    {
        var provider = new FakeDataProvider();
        var device = new SynchronizedNmeaGnssDevice(provider, NullLogger.Instance);
        var positions = new BlockingCollection<GnssPosition>();
        device.GnssPositionReceived += (_, e) => positions.Add(e.Position);
        device.Enable();
        // Enabling the synchronized device enables its provider.
        Assert.True(provider.IsEnabled);

        // Whole satellite seconds, each sentence received 250 ms after its satellite time.
        var now = DateTime.UtcNow;
        // Truncated to a whole second and one second ahead, so each satellite time is exactly
        // representable in "HHmmss.ff".
        var t0 = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, DateTimeKind.Utc).AddSeconds(1);
        DateTime SatelliteTime(int epoch) => t0.AddSeconds(epoch);
        void Send(int epoch, int latencyMs) => provider.Send(
            Line($"GPGGA,{SatelliteTime(epoch).ToString("HHmmss.ff", CultureInfo.InvariantCulture)},4807.038,N,01131.000,E,4,12,0.8,545.4,M,46.9,M,1.0,0000"),
            SatelliteTime(epoch).AddMilliseconds(latencyMs));

        // Each sentence comes out at once as a position (no wait for the next epoch).
        for (var epoch = 0; epoch < 4; epoch++)
        {
            Send(epoch, 250);
            var position = positions.Next();
            Assert.Equal(SatelliteTime(epoch), position.TimeStamp);
            // Offset is arrival minus satellite time: 250 ms latency, ±5 ms for timer jitter.
            Assert.InRange(position.ClockOffset!.Value.TotalMilliseconds, 245, 255);
        }

        // A sentence delayed a further 100 ms is timed from the reference epoch, not from its late arrival.
        Send(4, 350);
        Assert.InRange(positions.Next().ClockOffset!.Value.TotalMilliseconds, 245, 255);

        // A pulse marks the start of the satellite second; the sentence arriving 100 ms later is timed back to it.
        provider.Pulse();
        Thread.Sleep(100);
        Send(5, 250);
        var pulsed = positions.Next();
        device.Disable();

        // Sleep may overshoot, so only bounds are checked. The pulse came at least 90 ms before
        // the sentence, which puts the offset at least 90 ms below the 250 ms latency.
        Assert.InRange(pulsed.ClockOffset!.Value.TotalMilliseconds, 250 - 950, 250 - 90);
        Assert.False(provider.IsEnabled);
        // Fix quality 4 in the sent GGA is RTK.
        Assert.Equal(FixQuality.RTK, device.FixQuality);
    }
}
