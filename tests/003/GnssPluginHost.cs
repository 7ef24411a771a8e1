// Test-side pieces for the GNSS plugins: the host stand-in with the GNSS attachment plugin loaded as the host loads
// it, the log and the notifications kept for the test, and the emulator fed to the plugin's GnssModule as
// GnssModule.EnableEmulator does past its WPF window check.
using System.Collections.Concurrent;
using DorneBex.Mvvm.Notification;
using ELBELIA.Alta.Hosting;
using ELBELIA.Gnss.Plugin;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Embedded.Tests.Gnss;

/// <summary>The GNSS tests share the notification center (static), so they run one after another.</summary>
[CollectionDefinition(Name)]
public sealed class GnssCollection
{
    public const string Name = "GNSS plugins";
}

internal sealed class GnssPluginHost : IAsyncDisposable
{
    private readonly string _root;
    private readonly LogCapture _log = new();

    private GnssPluginHost(string root)
    {
        _root = root;
        var loggerFactory = LoggerFactory.Create(b => b.SetMinimumLevel(LogLevel.Debug).AddProvider(_log));
        Host = new PluginHost(root, loggerFactory);
        NotificationCenter.Posted += WhenNotified;
    }

    public PluginHost Host { get; }

    public GnssAttachment Attachment => Host.Devices.OfType<GnssAttachment>().Single();

    public GnssNoteTakingDevice NoteTaking => Host.Devices.OfType<GnssNoteTakingDevice>().Single();

    public ConcurrentQueue<NotificationRecord> Notifications { get; } = new();

    public IReadOnlyList<string> Log => _log.Lines.ToList();

    /// <summary>A host in a fresh folder with the GNSS attachment plugin loaded (it loads the note-taking plugin).</summary>
    public static async Task<GnssPluginHost> Load(string? root = null)
    {
        var host = new GnssPluginHost(root ?? Path.Combine(Path.GetTempPath(), "t003-" + Guid.NewGuid().ToString("N")));
        await host.Host.LoadPlugin<GnssAttachmentPluginCreator>();
        return host;
    }

    /// <summary>An emulator (10 Hz, paused) with the navigator, fed to the device's module (<see cref="Feed" />).</summary>
    public async Task<NmeaEmulator> FeedEmulator(IGnssPlugin device, IEmulatorNavigator navigator, GnssPosition start)
    {
        var emulator = new NmeaEmulator(10, navigator, start);
        await Feed(device, emulator);
        return emulator;
    }

    /// <summary>
    /// The emulator as the module's receiver, as GnssModule.EnableEmulator feeds it past its WPF window check: the
    /// module set to use the emulator and given a synchronized NMEA device over it; the module enables that device when
    /// the plugin's device is enabled. Disabling the module clears its emulator flag, so this is repeated before each
    /// enable, as EnableEmulator does.
    /// </summary>
    public async Task Feed(IGnssPlugin device, NmeaEmulator emulator)
    {
        var module = (GnssModule)device.GnssModule;
        module.UsingEmulator = true;
        await module.UpdateDevice(new SynchronizedNmeaGnssDevice(emulator, Host.LoggerFactory.CreateLogger<SynchronizedNmeaGnssDevice>()));
    }

    private void WhenNotified(object? sender, NotificationRecord record) => Notifications.Enqueue(record);

    public async ValueTask DisposeAsync()
    {
        NotificationCenter.Posted -= WhenNotified;
        await Host.DisposeAsync();
        try
        {
            Directory.Delete(_root, true);
        }
        catch (IOException)
        {
        }
    }

    private sealed class LogCapture : ILoggerProvider
    {
        public ConcurrentQueue<string> Lines { get; } = new();

        public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

        public void Dispose()
        {
        }

        private sealed class Logger(LogCapture capture, string category) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
                Func<TState, Exception?, string> formatter) =>
                capture.Lines.Enqueue($"{logLevel} {category}: {formatter(state, exception)}");
        }
    }
}

internal static class Wait
{
    /// <summary>Polls until the condition holds (fails after the timeout).</summary>
    public static async Task Until(Func<bool> condition, double seconds = 5, string? what = null)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out waiting for " + (what ?? "the condition"));
            await Task.Delay(20);
        }
    }
}
