using System.Collections.Concurrent;
using System.Net;
using System.Resources;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Ntrip;
using Microsoft.Extensions.Logging.Abstractions;
using NtripCaster;
using Xunit;

namespace Embedded.Tests.Garrinix;

/// <summary>GARRINIX's NTRIP client against the loopback caster (stubs/NtripCaster) with its sample files.</summary>
public sealed class NtripTests : IDisposable
{
    /// <summary>
    /// Both sentences give the same place. The first has fix quality 1 and the second has 4 (RTK);
    /// only the second moves the controller to CorrectionsApplied.
    /// </summary>
    private const string FixGga = "$GPGGA,120000.00,4145.0820,N,11148.7127,W,1,12,0.8,1402.5,M,-17.0,M,,*6F";
    private const string RtkGga = "$GPGGA,120001.00,4145.0820,N,11148.7113,W,4,12,0.8,1402.6,M,-17.0,M,1.0,0000*40";
    private static readonly byte[] Localhost = { 127, 0, 0, 1 };
    /// <summary>
    /// Error and button texts are compared against the library's own resources rather than
    /// literals.
    /// </summary>
    private static readonly ResourceManager GarrinixText = new("GARRINIX.Properties.Resources", typeof(NtripController).Assembly);

    /// <summary>
    /// Port 0 lets the system pick a free port, which the tests read back from _caster.Port. Small
    /// chunks at short intervals make corrections arrive in many pieces.
    /// </summary>
    private readonly Caster _caster = Caster.Start(new CasterOptions
    {
        Port = 0,
        User = "user",
        Password = "pass",
        IntervalMilliseconds = 20,
        ChunkBytes = 40
    });

    private readonly byte[] _corrections = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "sample", "corrections.rtcm"));
    private readonly FakeReceiver _receiver = new();
    private readonly NmeaGnssDevice _device;
    private readonly NtripController _controller;

    public NtripTests()
    {
        _device = new NmeaGnssDevice(_receiver, NullLogger.Instance);
        _device.Enable();
        _controller = new NtripController(_device, _receiver, new SocketProvider(), NullLogger.Instance);
    }

    /// <summary>
    /// Disconnect only if still connected. The caster is disposed last so nothing is left talking
    /// to it.
    /// </summary>
    public void Dispose()
    {
        if (_controller.Connected)
        {
            _controller.Disconnect();
        }

        _receiver.Dispose();
        _device.Disable();
        _caster.Dispose();
    }

    [Fact]
    public void SourceTableFetch_ReturnsTheCastersNetworksAndStreams()
    {
        var table = NtripSourceTable.Fetch(Localhost, _caster.Port, new SocketProvider(), NullLogger.Instance, true);

        var caster = Assert.Single(table.Casters);
        // These values come from the caster's source table, not from the port it actually listens
        // on.
        Assert.Equal(("127.0.0.1", 2101, true, 2102), (caster.Host, caster.Port, caster.NmeaSupport, caster.FallbackPort));
        var network = Assert.Single(table.Networks);
        Assert.Equal(("SAMPLENET", NTripAuthenticationType.Basic, false), (network.Identifier, network.Authentication, network.Fee));
        Assert.Equal(new[] { "RTCM3_NEAR", "RTCM3_VRS" }, table.Streams.Select(s => s.MountPoint));
        var vrs = table.Streams[1];
        Assert.Equal((true, NTripStreamSolution.Network, 41.70, -111.80, 2400, "virtual reference, needs GGA"),
                     (vrs.NmeaRequired, vrs.Solution, vrs.Latitude, vrs.Longitude, vrs.Bitrate, vrs.Misc));
    }

    // RTCM3_VRS asks for NMEA in the source table, so GGA goes to the caster even when the caller did not ask.
    [Theory]
    [InlineData("RTCM3_NEAR", true)]
    [InlineData("RTCM3_VRS", false)]
    public void Controller_StreamsCorrectionsToTheReceiver_SendsGga_AndReportsItsStates(string mountPoint, bool sendGga)
    {
        var states = new ConcurrentQueue<NtripState>();
        var connectionStates = new ConcurrentQueue<NtripConnectionState>();
        _controller.StateChanged += (_, _) => states.Enqueue(_controller.State);
        _controller.ConnectionStateChanged += (_, e) => connectionStates.Enqueue(e.NewState);
        _receiver.StartGga(FixGga);

        _controller.Connect(Localhost, _caster.Port, mountPoint, NTripAuthenticationType.Basic, new NetworkCredential("user", "pass"), sendGga);

        Assert.True(_controller.Connected);
        Assert.Equal(NtripConnectionState.Connected, _controller.ConnectionState);
        // Exactly one GGA reaches the caster, whether the caller asked for it or the mount point
        // required it.
        Assert.Equal(FixGga, Assert.Single(_caster.ReceivedNmea));
        // Three file lengths are awaited so that a whole, in-order copy can be found even if the
        // first bytes seen started mid-file.
        WaitUntil(() => _receiver.Corrections.Length >= 3 * _corrections.Length);
        Assert.True(Contains(_receiver.Corrections, _corrections), "the caster's correction bytes reach the receiver in order");

        _receiver.StartGga(RtkGga);
        WaitUntil(() => _controller.State == NtripState.CorrectionsApplied);
        // The GGA timer is stopped and drained before disconnecting, so no report races the
        // disconnect.
        _receiver.StopGga(_device);
        _controller.Disconnect();

        // Connected is not among these states; it shows in the connection state instead.
        Assert.Equal(new[] { NtripState.Connecting, NtripState.CorrectionsApplied, NtripState.Inactive }, states);
        Assert.Equal(new[] { NtripConnectionState.Connected, NtripConnectionState.Disconnected }, connectionStates);
        Assert.False(_controller.Connected);
    }

    [Fact]
    public void Controller_ReconnectsAfterTheCasterDropsIt()
    {
        var disconnects = 0;
        _controller.Disconnected += (_, _) => disconnects++;
        _controller.Connect(Localhost, _caster.Port, "RTCM3_NEAR", NTripAuthenticationType.Basic, new NetworkCredential("user", "pass"), false);
        WaitUntil(() => _receiver.Corrections.Length > 0);

        _caster.DropClients();

        // A second stream served means the controller reconnected by itself.
        WaitUntil(() => _caster.StreamsServed == 2);
        var before = _receiver.Corrections.Length;
        WaitUntil(() => _receiver.Corrections.Length >= before + 2 * _corrections.Length);
        Assert.True(_controller.Connected);
        Assert.Equal(NtripConnectionState.Connected, _controller.ConnectionState);
        // A drop that is recovered does not raise Disconnected.
        Assert.Equal(0, disconnects);
        Assert.Contains(_controller.StatusLog, entry => entry.Item3 == "NTRIP connection lost, attempting to reconnect.");
        // No empty chunk is forwarded to the receiver across the drop.
        Assert.DoesNotContain(_receiver.Sent, chunk => chunk.Length == 0);
    }

    [Theory]
    [InlineData("RTCM3_NEAR", "wrong", "NtripUnauthorized")]
    [InlineData("NO_SUCH_MOUNT", "pass", "InvalidMountpointError")]
    public void Connect_FailsOnBadCredentialsOrAnUnknownMountPoint(string mountPoint, string password, string messageKey)
    {
        var error = Assert.ThrowsAny<Exception>(() => _controller.Connect(Localhost, _caster.Port, mountPoint, NTripAuthenticationType.Basic,
                                                                          new NetworkCredential("user", password), false));

        Assert.Equal(GarrinixText.GetString(messageKey), error.Message);
        Assert.False(_controller.Connected);
        Assert.Equal(NtripState.Disconnected, _controller.State);
        Assert.Equal((LogLevel.Error, error.Message), (_controller.StatusLog.Last().Item2, _controller.StatusLog.Last().Item3));
        // The request is refused before the caster serves any stream.
        Assert.Equal(0, _caster.StreamsServed);
    }

    [Fact]
    public void Connect_RefusedAfterAFinishedSession_RaisesNoUnexpectedDisconnect()
    {
        _controller.Connect(Localhost, _caster.Port, "RTCM3_NEAR", NTripAuthenticationType.Basic, new NetworkCredential("user", "pass"), false);
        _controller.Disconnect();
        var disconnects = new ConcurrentQueue<bool>();
        _controller.Disconnected += (_, e) => disconnects.Enqueue(e.Unexpected);

        // A refused connect after a clean Disconnect must not be reported as an unexpected
        // disconnect.
        Assert.ThrowsAny<Exception>(() => _controller.Connect(Localhost, _caster.Port, "RTCM3_NEAR", NTripAuthenticationType.Basic,
                                                              new NetworkCredential("user", "wrong"), false));

        Assert.Empty(disconnects);
        Assert.DoesNotContain(_controller.StatusLog, entry => entry.Item3 == "Unexpected NTRIP disconnect");
    }

    // The receiver's NTRIP configurations as the controller registers them, loaded from a setting store.
    [Fact]
    public void Configurations_DownloadTheMountPoints_AndStartAndStopTheConnection()
    {
        var container = new ConfigurationContainer(NullLogger.Instance);
        _controller.RegisterReceiverConfigurations(container);
        Assert.Equal(3, container.Configurations.Children.Single(g => g.GroupKey == NtripController.NtripConfigurationGroup).Configurations.Count);
        var config = (NtripConfiguration)container.GetConfiguration(NtripConfiguration.NtripConfigurationKey);
        var mountPoints = (NtripMountPointsConfig)container.GetConfiguration(NtripMountPointsConfig.NtripMountPointsKey);
        var start = _controller.StartNtripConfiguration;
        var store = new MemorySettingStore();
        // ntrip_gga is False, but RTCM3_VRS requires NMEA, so a GGA is still sent.
        foreach (var (key, value) in new[] { ("ntrip_caster", "127.0.0.1"), ("ntrip_port", _caster.Port.ToString()), ("ntrip_username", "user"),
                                             ("ntrip_password", "pass"), ("ntrip_gga", "False"), ("ntrip_mountpoint", "RTCM3_VRS") })
        {
            store.Save(key, value);
        }

        config.OnRefresh(store);
        mountPoints.OnRefresh(store);
        var receiver = new NmeaGnssReceiver(NullLogger.Instance);
        // The first parameter is the download button; pressing it fills the mount point choices
        // from the source table.
        Click(mountPoints.Parameters[0], receiver);

        var mountPointParameter = (StringConfigurationParameter)mountPoints.Parameters[1];
        Assert.Equal(new[] { "RTCM3_NEAR", "RTCM3_VRS" }, mountPointParameter.SelectableItems);
        Assert.Equal("RTCM3_VRS", mountPoints.SelectedMountPoint);
        Assert.True(start.IsEnabled);

        _receiver.StartGga(FixGga);
        Click(start.StartButtonParameter, receiver);
        Assert.True(_controller.Connected);
        // The same button toggles between stop and start, and its label and checked state follow.
        Assert.Equal((GarrinixText.GetString("StopNTRIP"), true), (start.StartButtonParameter.Label, start.StartButtonParameter.IsChecked));
        Assert.Single(_caster.ReceivedNmea);

        Click(start.StartButtonParameter, receiver);
        Assert.False(_controller.Connected);
        Assert.Equal((GarrinixText.GetString("StartNTRIP"), false), (start.StartButtonParameter.Label, start.StartButtonParameter.IsChecked));
    }

    private static void Click(ConfigurationParameter button, IGnssReceiver receiver) =>
        ((ButtonConfigurationParameter)button).Actions[0].Action(receiver);

    private static bool Contains(byte[] data, byte[] part) =>
        Enumerable.Range(0, data.Length - part.Length + 1).Any(i => data.AsSpan(i, part.Length).SequenceEqual(part));

    private static void WaitUntil(Func<bool> condition)
    {
        // Conditions are polled every 10 ms for at most 5 s, then the test fails with "timed out".
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(10);
        }
    }

    /// <summary>A receiver's data provider: keeps what is sent to it and, once asked, reports a GGA every 100 ms.</summary>
    private sealed class FakeReceiver : IGnssDataProvider, IDisposable
    {
        private readonly ConcurrentQueue<byte[]> _sent = new();
        private Timer? _ggaTimer;
        /// <summary>
        /// Written by the test thread and read on the timer thread.
        /// </summary>
        private volatile string? _gga;

        public bool IsEnabled { get; private set; }

        /// <summary>
        /// A snapshot; later sends do not change the returned array.
        /// </summary>
        public byte[][] Sent => _sent.ToArray();

        /// <summary>
        /// All sent chunks joined in the order they were sent.
        /// </summary>
        public byte[] Corrections => _sent.SelectMany(chunk => chunk).ToArray();

        public event EventHandler<GnssDataReceivedEventArgs>? DataReceived;
        public event EventHandler<GnssDeviceErrorEventArgs>? Error;
        public event EventHandler<bool>? IsEnabledChanged;
        public event EventHandler? PulseReceived;

        public void Enable() => IsEnabled = true;

        public void Disable() => IsEnabled = false;

        public void SendCommand(string text) => SendCommand(System.Text.Encoding.ASCII.GetBytes(text));

        public void SendCommand(byte[] data) => _sent.Enqueue(data);

        public void StartGga(string gga)
        {
            _gga = gga;
            // Only one timer is ever made; a later call only swaps the GGA it reports. The first
            // report goes out at once, then one every 100 ms.
            _ggaTimer ??= new Timer(_ =>
            {
                DataReceived?.Invoke(this, new GnssDataReceivedEventArgs(System.Text.Encoding.ASCII.GetBytes(_gga + "\r\n")));
            }, null, 0, 100);
        }

        /// <summary>Stops the GGA reports; a last one, once the NMEA processor passes it on, shows the others were handled.</summary>
        public void StopGga(NmeaGnssDevice device)
        {
            // Differs from the timer's sentences, so its arrival can be told apart.
            const string last = "$GPGGA,120002.00,4145.0820,N,11148.7099,W,4,12,0.8,1402.6,M,-17.0,M,1.0,0000*40";
            using (var stopped = new ManualResetEvent(false))
            {
                // The handle is signalled only after any callback already running has finished, so
                // no timer GGA follows.
                _ggaTimer!.Dispose(stopped);
                stopped.WaitOne();
            }

            _ggaTimer = null;
            using var handled = new ManualResetEventSlim();
            device.GgaReceived += (_, e) =>
            {
                if (e.GgaString.RawString == last)
                {
                    handled.Set();
                }
            };
            DataReceived?.Invoke(this, new GnssDataReceivedEventArgs(System.Text.Encoding.ASCII.GetBytes(last + "\r\n")));
            Assert.True(handled.Wait(5000));
        }

        public void Dispose() => _ggaTimer?.Dispose();
    }
}
