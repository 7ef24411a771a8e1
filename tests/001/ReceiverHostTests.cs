// The receiver host detects the receiver on a data provider and hosts it.
using System.Collections.Concurrent;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Embedded.Tests.Garrinix.GnssTestDoubles;

namespace Embedded.Tests.Garrinix;

public class ReceiverHostTests
{
    [Fact]
    public void Nmea_receiver_is_detected_on_emulator_data_and_hosted()
    {
        // The host is also disposed explicitly at the end to check that it releases the receiver;
        // the using still disposes it if an assert fails first.
        using var host = new GnssReceiverHost(new ReceiverServices(), NullLogger.Instance);
        var changes = 0;
        host.CurrentGnssDeviceChanged += (_, _) => changes++;
        // At 5 m/s north the latitude moves about 0.000045° a second, which is inside the
        // 4-decimal check below.
        var emulator = new NmeaEmulator(10, new NorthNavigator(5), new GnssPosition(45.5, -93.25));

        host.UpdateDataProvider(emulator);
        Assert.True(host.DetectReceiverType());

        var detected = Assert.IsType<NmeaGnssReceiver>(host.Current);
        // The change event fires once for each receiver the host takes on.
        Assert.Equal(1, changes);
        Assert.Equal(new[] { DetectionResult.Success }, host.GetDetectionResults(emulator));
        Assert.True(detected.IsConnected);
        Assert.Equal(45.5, NextPosition(detected).Latitude, 4);

        // The program's "performance NMEA" choice: connect a given receiver type; the old one is released.
        var emulator2 = new NmeaEmulator(10, new NorthNavigator(5), new GnssPosition(-33.9, 18.4));
        Assert.True(host.Connect<SynchronizedNmeaReceiver>(emulator2));

        var connected = Assert.IsType<SynchronizedNmeaReceiver>(host.Current);
        Assert.Equal(2, changes);
        // The previous receiver's provider is switched off when it is replaced.
        Assert.False(emulator.IsEnabled);
        Assert.Equal(-33.9, NextPosition(connected).Latitude, 4);

        host.Dispose();
        Assert.Null(host.Current);
        Assert.False(emulator2.IsEnabled);
    }

    [Fact]
    public void Silent_provider_detects_nothing_and_is_switched_off_again()
    {
        using var host = new GnssReceiverHost(new ReceiverServices(), NullLogger.Instance);
        var provider = new FakeDataProvider();

        // leaveEnabled is asked for, yet the provider is switched off again because nothing was
        // detected.
        Assert.Null(host.DetectReceiverType(provider, leaveEnabled: true));

        Assert.Null(host.Current);
        Assert.False(provider.IsEnabled);
        Assert.Equal(new[] { DetectionResult.NoData }, host.GetDetectionResults(provider));
    }

    private static GnssPosition NextPosition(IGnssReceiver receiver)
    {
        // Positions arrive on the receiver's thread; the collection hands them to the test thread,
        // and Next waits up to 5 s.
        var positions = new BlockingCollection<GnssPosition>();
        receiver.GnssPositionReceived += (_, e) => positions.Add(e.Position);
        return positions.Next();
    }
}
