// The emulator, driven by a navigator, emits GGA/GSA/VTG that the NMEA processor reads back.
using System.Collections.Concurrent;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Embedded.Tests.Garrinix.GnssTestDoubles;

namespace Embedded.Tests.Garrinix;

public class NmeaEmulatorTests
{
    [Fact]
    public void Emulated_positions_move_as_the_navigator_says()
    {
        // Heading north at 10 m/s from the given start; the position's longitude never changes.
        var emulator = new NmeaEmulator(10, new NorthNavigator(10), new GnssPosition(45.5, -93.25));
        var device = new NmeaGnssDevice(emulator, NullLogger.Instance);
        var positions = new BlockingCollection<GnssPosition>();
        device.GnssPositionReceived += (_, e) => positions.Add(e.Position);

        emulator.Unpause();
        // Enabling the device enables the emulator it was built on, and disabling the device
        // disables the emulator again.
        device.Enable();
        Assert.True(emulator.IsEnabled);
        var track = Enumerable.Range(0, 4).Select(_ => positions.Next()).ToList();
        device.Disable();
        Assert.False(emulator.IsEnabled);

        foreach (var p in track)
        {
            Assert.Equal((FixQuality.DGPS, FixType.ThreeDimensional, 7), (p.FixQuality, p.FixType, p.SatellitesInFix));
            Assert.Equal(1.0, p.Accuracy.HorizontalDilution);
            // 10 m/s is 36 km/h.
            Assert.Equal(36, p.Speed!.Value.KilometersPerHour, 2);
            Assert.Equal(0.0, p.TrueHeading);
            Assert.Equal(-93.25, p.Longitude, 9);
            Assert.True(p.Latitude > 45.5);
            // The sentence time is UTC.
            Assert.InRange((DateTime.UtcNow - p.TimeStamp!.Value).TotalSeconds, 0, 5);
        }

        // North at 10 m/s: each step is 10 m per second between the sentence times (stamped to 10 ms).
        foreach (var (from, to) in track.Zip(track.Skip(1)))
        {
            var seconds = (to.TimeStamp!.Value - from.TimeStamp!.Value).TotalSeconds;
            // The step must be at least 50 ms. The 10 ms stamp rounding alone can shift a step by
            // 10 m/s × 0.01 s = 0.1 m, which fits inside the 0.15 m tolerance.
            Assert.InRange(seconds, 0.05, 2.0);
            Assert.Equal(10 * seconds, (to.Latitude - from.Latitude) * NorthNavigator.MetersPerDegree, 0.15);
        }
    }
}
