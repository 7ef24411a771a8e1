// Test-side pieces the GNSS library's callers would supply: a byte source, a service provider for receivers,
// an emulator navigator, a setting store and a position source.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging.Abstractions;
using SELVEREN.Common;
using Xunit;

namespace Embedded.Tests.Garrinix;

internal static class NmeaText
{
    /// <summary>"$" + body + "*" + XOR checksum + CRLF, computed here independently of the library.</summary>
    public static string Line(string body) => $"${body}*{body.Aggregate(0, (sum, c) => sum ^ c):X2}\r\n";

    public static GnssPosition Next(this BlockingCollection<GnssPosition> positions)
    {
        Assert.True(positions.TryTake(out var position, TimeSpan.FromSeconds(5)), "no position within 5 s");
        return position!;
    }
}

/// <summary>A setting store kept in memory (also used by NtripTests).</summary>
internal sealed class MemorySettingStore : ISettingStore
{
    private readonly Dictionary<string, object?> _values = new();

    public string? Get(string setting) =>
        _values.TryGetValue(setting, out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;

    public T Get<T>(string setting) =>
        _values.TryGetValue(setting, out var value) && value != null
            ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)
            : default!;

    public void Save(string setting, string? value) => _values[setting] = value;

    public void Save(string setting, object? value) => _values[setting] = value;
}

/// <summary>The test-side pieces, imported with <c>using static</c>.</summary>
internal static class GnssTestDoubles
{
    /// <summary>A byte source the test pushes sentences and pulses through.</summary>
    internal sealed class FakeDataProvider : IGnssDataProvider
    {
        public bool IsEnabled { get; private set; }

        public event EventHandler<GnssDataReceivedEventArgs>? DataReceived;
        public event EventHandler<GnssDeviceErrorEventArgs>? Error;
        public event EventHandler<bool>? IsEnabledChanged;
        public event EventHandler? PulseReceived;

        public void Enable()
        {
            IsEnabled = true;
            IsEnabledChanged?.Invoke(this, true);
        }

        public void Disable()
        {
            IsEnabled = false;
            IsEnabledChanged?.Invoke(this, false);
        }

        public void SendCommand(string text)
        {
        }

        public void SendCommand(byte[] data)
        {
        }

        /// <summary>Raises the text as received at <paramref name="receivedAt" /> (UTC).</summary>
        public void Send(string text, DateTime receivedAt) =>
            DataReceived?.Invoke(this, new GnssDataReceivedEventArgs(Encoding.ASCII.GetBytes(text), DateTime.UtcNow - receivedAt));

        public void Pulse() => PulseReceived?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Hands the receiver host a new receiver of the asked type, built with a logger.</summary>
    internal sealed class ReceiverServices : IAppServiceProvider
    {
        public object Get(Type type) => Activator.CreateInstance(type, NullLogger.Instance)!;
    }

    /// <summary>Drives the emulator north at a constant speed.</summary>
    internal sealed class NorthNavigator(double metersPerSecond) : IEmulatorNavigator
    {
        /// <summary>Metres per degree of latitude on the library's 6371 km sphere.</summary>
        public const double MetersPerDegree = 6371000 * Math.PI / 180;

        public Task Reset(GnssPosition position) => Task.CompletedTask;

        public Tuple<GnssPosition, double, double> Update(double interval, GnssPosition position) =>
            Tuple.Create(new GnssPosition(position.Latitude + metersPerSecond * interval / MetersPerDegree, position.Longitude),
                metersPerSecond, 0.0);
    }

    /// <summary>A device whose positions the test raises.</summary>
    internal class FakeGnssDevice : IGnssDevice
    {
        public FixQuality FixQuality => FixQuality.GPS;
        public FixType FixType => FixType.ThreeDimensional;
        public bool IsEnabled { get; private set; }
        public GnssPosition Position { get; private set; } = null!;
        public GnssSatelliteInfo? SatelliteInfo => null;
        public GnssPositionStatus Status => IsEnabled ? GnssPositionStatus.Ready : GnssPositionStatus.Disabled;

        public void Disable() => IsEnabled = false;

        public Task DisableAsync()
        {
            Disable();
            return Task.CompletedTask;
        }

        public void Enable() => IsEnabled = true;

        public Task EnableAsync()
        {
            Enable();
            return Task.CompletedTask;
        }

        public event EventHandler<GnssDeviceErrorEventArgs>? Error;
        public event EventHandler<GnssFixQualityChangedEventArgs>? GnssFixQualityChanged;
        public event EventHandler<GnssPositionReceivedEventArgs>? GnssPositionReceived;
        public event EventHandler<GnssPositionStatusChangedEventArgs>? GnssPositionStatusChanged;
        public event EventHandler<GnssSatelliteInfoReceivedEventArgs>? GnssSatelliteInfoReceived;

        public void Raise(GnssPosition position)
        {
            Position = position;
            GnssPositionReceived?.Invoke(this, new GnssPositionReceivedEventArgs(position));
        }
    }
}
