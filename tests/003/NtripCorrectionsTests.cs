using System.Collections.Concurrent;
using ELBELIA.Gnss.Plugin;
using GARRINIX.Devices;
using GARRINIX.Ntrip;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging;
using NtripCaster;
using Xunit;

namespace Embedded.Tests.Gnss;

/// <summary>NTRIP corrections through the attachment's GnssNtripManager, against the loopback caster.</summary>
[Collection(GnssCollection.Name)]
public sealed class NtripCorrectionsTests
{
    private static readonly GnssPosition Start = new(41.751367, -111.811878, 1400);

    /// <summary>
    /// The caster's port is always read back from caster.Port. A password is set only with a user,
    /// so a caster without a user asks for no credentials. Small chunks every 20 ms make the sample
    /// arrive over many sends.
    /// </summary>
    private static Caster StartCaster(string? user = null) => Caster.Start(new CasterOptions
    {
        Port = 0,
        User = user,
        Password = user == null ? null : "pass",
        IntervalMilliseconds = 20,
        ChunkBytes = 40,
    });

    /// <summary>The emulator as the attachment's receiver (as in GnssModule.EnableEmulator), its data provider recorded.</summary>
    private static async Task<RecordingProvider> Receiver(GnssPluginHost host)
    {
        var module = (GnssModule)host.Attachment.GnssModule;
        var emulator = new NmeaEmulator(10, new ManualEmulatorNavigator(), Start);
        var provider = new RecordingProvider(emulator);
        module.UsingEmulator = true;
        await module.UpdateDevice(new SynchronizedNmeaGnssDevice(provider, host.Host.LoggerFactory.CreateLogger<SynchronizedNmeaGnssDevice>()));
        Assert.True(await host.Host.EnableDevice(host.Attachment));
        // Unpaused only after the attachment is enabled, so fixes start once the receiver is in
        // place.
        emulator.Unpause();
        return provider;
    }

    [Fact]
    public async Task SettingsSavedWithTheDevice_LoadBackAndAutoStart_CorrectionsReachTheReceiver()
    {
        using var caster = StartCaster();
        // A fresh folder per run, shared by both hosts so the second loads what the first saved.
        var root = Path.Combine(Path.GetTempPath(), "t003-" + Guid.NewGuid().ToString("N"));
        await using var first = await GnssPluginHost.Load(root);
        await Receiver(first);
        var ntrip = first.Attachment.GnssModule.NtripManager;
        ntrip.CasterAddress = "127.0.0.1";
        ntrip.Port = caster.Port;
        // The spaces are deliberate: the name comes back trimmed.
        ntrip.Username = " rover ";
        ntrip.MountPoint = "RTCM3_NEAR";
        ntrip.AutoStart = true;
        await first.Attachment.SaveSettings();

        // The host started again over the same folders: the settings come back and, on the receiver's attach, the
        // manager connects by itself.
        await using var second = await GnssPluginHost.Load(root);
        var loaded = second.Attachment.GnssModule.NtripManager;
        // SendGga keeps its default of false and Password stays null, as neither was set.
        Assert.Equal(("127.0.0.1", caster.Port, "rover", "RTCM3_NEAR", false, true, null),
            (loaded.CasterAddress, loaded.Port, loaded.Username, loaded.MountPoint, loaded.SendGga, loaded.AutoStart, loaded.Password));
        var states = new ConcurrentQueue<NtripConnectionState>();
        // Subscribed before the receiver attaches: AutoStart connects on attach, and a handler
        // added later could miss Connected.
        loaded.ConnectionStateChanged += (_, e) => states.Enqueue(e.NewState);
        var receiver = await Receiver(second);

        var sample = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "sample", "corrections.rtcm"));
        // More bytes than the sample may have arrived, so only the first sample.Length bytes are
        // compared.
        await Wait.Until(() => receiver.Received.Count >= sample.Length, what: "the caster's corrections at the receiver");
        Assert.Equal(NtripConnectionState.Connected, loaded.ConnectionState);
        Assert.Contains(NtripConnectionState.Connected, states);
        Assert.Equal(sample, receiver.Received.Take(sample.Length));

        loaded.Disconnect();
        // Disconnect changes the state at once, with no wait.
        Assert.Equal(NtripConnectionState.Disconnected, loaded.ConnectionState);
        // Connected again by hand, now with the receiver's GGA sent to the caster.
        loaded.SendGga = true;
        await loaded.Connect();
        await Wait.Until(() => caster.ReceivedNmea.Any(s => s.StartsWith("$GPGGA")), what: "the receiver's GGA at the caster");
    }

    /// <summary>
    /// A caster with a user against a manager with none fails as Unauthorized; an open caster with
    /// an unknown mount point fails as InvalidMountPoint.
    /// </summary>
    [Theory]
    [InlineData("user", "RTCM3_NEAR", NtripConnectionFailureReason.Unauthorized)]
    [InlineData(null, "NO_SUCH_MOUNT", NtripConnectionFailureReason.InvalidMountPoint)]
    public async Task Connect_ReportsWhyItFailed(string? casterUser, string mountPoint, NtripConnectionFailureReason reason)
    {
        using var caster = StartCaster(casterUser);
        await using var host = await GnssPluginHost.Load();
        await Receiver(host);
        var ntrip = host.Attachment.GnssModule.NtripManager;
        ntrip.CasterAddress = "127.0.0.1";
        ntrip.Port = caster.Port;
        ntrip.MountPoint = mountPoint;

        // A failed connect throws rather than returning a result, and leaves the state
        // Disconnected.
        var error = await Assert.ThrowsAsync<NtripConnectionException>(ntrip.Connect);
        Assert.Equal(reason, error.Reason);
        Assert.Equal(NtripConnectionState.Disconnected, ntrip.ConnectionState);
    }

    /// <summary>The receiver's data provider (the emulator), keeping what is sent to the receiver.</summary>
    private sealed class RecordingProvider(IGnssDataProvider inner) : IGnssDataProvider
    {
        /// <summary>
        /// Written on the sending thread and read by the test, hence the concurrent queue.
        /// </summary>
        public ConcurrentQueue<byte> Received { get; } = new();

        public bool IsEnabled => inner.IsEnabled;

        public event EventHandler<GnssDataReceivedEventArgs> DataReceived
        {
            add => inner.DataReceived += value;
            remove => inner.DataReceived -= value;
        }

        public event EventHandler<GnssDeviceErrorEventArgs> Error
        {
            add => inner.Error += value;
            remove => inner.Error -= value;
        }

        public event EventHandler<bool> IsEnabledChanged
        {
            add => inner.IsEnabledChanged += value;
            remove => inner.IsEnabledChanged -= value;
        }

        public event EventHandler PulseReceived
        {
            add => inner.PulseReceived += value;
            remove => inner.PulseReceived -= value;
        }

        public void Disable() => inner.Disable();

        public void Enable() => inner.Enable();

        public void SendCommand(string text) => inner.SendCommand(text);

        /// <summary>
        /// Only byte commands are kept; text commands pass through unrecorded.
        /// </summary>
        public void SendCommand(byte[] data)
        {
            foreach (var b in data)
                Received.Enqueue(b);
            inner.SendCommand(data);
        }
    }
}
