// The start: does the host program's part and no more. It builds the host services (stubs/Host), loads every plugin
// creator in the build as the host does, enables each device on its emulator and prints what the devices report.
// Stops on Enter or after --seconds N.
using ELBELIA.Alta.Hosting;
using ELBELIA.Gnss.Plugin;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging;

var seconds = 0;
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--seconds")
        seconds = int.Parse(args[i + 1]);
}

var root = Path.Combine(AppContext.BaseDirectory, "run");
await using var host = new PluginHost(root, minimumLevel: LogLevel.Warning);
var log = host.LoggerFactory.CreateLogger("Start");

// The GNSS attachment plugin (it loads the GNSS note-taking plugin itself).
await host.LoadPlugin<GnssAttachmentPluginCreator>();
Console.WriteLine("Plugins: " + string.Join(", ", host.Plugins.Select(p => p.Creator.GetType().Name)));

// The GNSS emulator as position source, fed to the module as GnssModule.EnableEmulator does past its WPF window
// check (the emulator's floating window is WPF): the emulator with the manual navigator, through the synchronized
// NMEA device, then the device enabled by the host.
var attachment = host.Devices.OfType<GnssAttachment>().Single();
var module = (GnssModule)attachment.GnssModule;
var start = new GnssPosition(41.751367, -111.811878, 2000);
var emulator = new NmeaEmulator(10, new ManualEmulatorNavigator(initialSpeed: 2, initialHeading: 45), start);
module.UsingEmulator = true;
await module.UpdateDevice(new SynchronizedNmeaGnssDevice(emulator, host.LoggerFactory.CreateLogger<SynchronizedNmeaGnssDevice>()));
emulator.Unpause();

var printed = 0;
attachment.OffsetPositionReceived += (_, e) =>
{
    if (Interlocked.Increment(ref printed) % 5 != 1)
        return;
    var p = module.Position;
    Console.WriteLine($"{p?.TimeStamp:HH:mm:ss.f}  position {p?.Latitude:F7} {p?.Longitude:F7}  " +
                      $"offset {attachment.OffsetLatitude:F7} {attachment.OffsetLongitude:F7}  {p?.FixQuality}  " +
                      $"{p?.Speed?.KilometersPerHour:F1} km/h  heading {p?.TrueHeading:F0}");
};

if (!await host.EnableDevice(attachment))
    log.LogWarning("The GNSS attachment did not enable");

if (seconds > 0)
    await Task.Delay(TimeSpan.FromSeconds(seconds));
else
{
    Console.WriteLine("Press Enter to stop.");
    await Task.Run(Console.ReadLine);
}

Console.WriteLine($"{printed} positions received.");
