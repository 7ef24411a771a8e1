// The start: does the host program's part and no more. It builds the host services (stubs/Host), loads every plugin
// creator in the build as the host does, enables each device on its emulator and prints what the devices report.
// Stops on Enter or after --seconds N. Options adding a plugin: --cone, --sprayer, --h2; a grain gauge: --gauge.
// With --map NAME the host opens that map project from its map storage (run/Maps; created when missing: --size RxC
// ranges x rows, default 2x2, the host's default plot dimensions, an AB line running north from the emulator's start),
// the emulator drives serpentine passes over it and the field observer's field and plot entries and exits are printed.
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Hosting;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Gnss.Plugin;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging;

var seconds = 0;
string? mapName = null;
var size = "2x2";
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--seconds")
        seconds = int.Parse(args[i + 1]);
    else if (args[i] == "--map")
        mapName = args[i + 1];
    else if (args[i] == "--size")
        size = args[i + 1];
}

var root = Path.Combine(AppContext.BaseDirectory, "run");
await using var host = new PluginHost(root, minimumLevel: LogLevel.Warning);
var log = host.LoggerFactory.CreateLogger("Start");

// What the host's harvest records for each plot a plot collector completes, read back from the active map.
host.Recorder.PlotRecorded += async (_, keys) =>
{
    var values = new List<string>();
    foreach (var key in keys)
        values.Add($"{key.TraitName} = {(await host.Maps.MapAccess.Storage.GetPlotData(key))?.StringValue}");
    Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff}  plot {keys.FirstOrDefault()?.Key} recorded: {string.Join("; ", values)}");
};

// The GNSS attachment plugin (it loads the GNSS note-taking plugin itself).
await host.LoadPlugin<GnssAttachmentPluginCreator>();
Console.WriteLine("Plugins: " + string.Join(", ", host.Plugins.Select(p => p.Creator.GetType().Name)));

// The GNSS emulator as position source, fed to the module as GnssModule.EnableEmulator does past its WPF window
// check (the emulator's floating window is WPF): the emulator with the manual navigator (or, with a map, the serpentine
// one), through the synchronized NMEA device, then the device enabled by the host.
var attachment = host.Devices.OfType<GnssAttachment>().Single();
var module = (GnssModule)attachment.GnssModule;
var start = new GnssPosition(41.751367, -111.811878, 2000);
IEmulatorNavigator navigator = new ManualEmulatorNavigator(initialSpeed: 2, initialHeading: 45);
if (mapName != null)
{
    // The map project as the host opens it from its map storage; when missing, created as the host creates one (its
    // default plot dimensions) with an AB line running north from the emulator's start along the field's left edge.
    var map = (await host.Maps.GetMaps()).FirstOrDefault(m => m.Name == mapName);
    if (map != null)
        await host.Maps.ActivateMap(map.ProjectIdentifier, SubMapIdentifier.None);
    else
    {
        var (ranges, rows) = (int.Parse(size.Split('x')[0]), int.Parse(size.Split('x')[1]));
        await host.CreateAndActivateMap(mapName, ranges, rows);
        var created = await host.Maps.MapAccess.Storage.GetMapInfo();
        var b = GeoMath.GetDestinationCoordinate(start, 0, ranges * (created.PlotLength + created.AlleyLength / 1000));
        await host.Maps.MapAccess.Storage.SaveABLines(new[]
        {
            new FieldABLine(new Point2D(start.Longitude, start.Latitude), new Point2D(b.Longitude, b.Latitude),
                ABLineOrientation.BottomLeftToTopLeft, ranges, rows)
        });
    }

    // The attachment's field observer builds its field from the active map's AB lines and plot dimensions.
    var observer = ((IGnssPlugin)attachment).FieldObserver;
    for (var wait = 0; observer.FieldCreator == null && wait < 50; wait++)
        await Task.Delay(100);
    var info = await host.Maps.MapAccess.Storage.GetMapInfo();
    Console.WriteLine(observer.FieldCreator == null
        ? $"Map {info.Name} holds no AB line: no field events."
        : $"Map {info.Name}: {info.MapSize} plots {info.PlotLength:F3} m x {info.PlotWidth / 100:F3} m, alleys {info.AlleyLength / 1000:F3} m");

    string Where(FieldLocationEventArgs e) => $"{e.Location?.TimeStamp ?? DateTime.UtcNow:HH:mm:ss.f}  {e.Location?.Latitude:F7} {e.Location?.Longitude:F7}";
    string Plot(PlotPosition? plot) => $"{plot?.Range},{plot?.Row}";
    observer.FieldEntered += (_, e) => Console.WriteLine($"{Where(e)}  field entered");
    observer.FieldExited += (_, e) => Console.WriteLine($"{Where(e)}  field exited");
    observer.PlotEntered += (_, e) => Console.WriteLine($"{Where(e)}  plot {Plot(e.CurrentPlot)} entered ({e.Edge} edge)");
    observer.PlotExited += (_, e) => Console.WriteLine($"{Where(e)}  plot {Plot(e.PreviousPlot ?? e.CurrentPlot)} exited ({e.Edge} edge)");

    // The plugin's serpentine navigator: passes over the active map, up and down the ranges.
    var serpentine = await SerpentineEmulatorNavigator.Create(host.FindPlugin<GnssAttachmentPluginCreator>()!.Services!, start);
    serpentine.Speed = 2;
    navigator = serpentine;
}

// --sprayer: the sprayer plugin on its hardware emulator over the map's treatments, printing its booms (SprayerRun.cs).
if (args.Contains("--sprayer"))
    await SprayerRun.Start(host);

var emulator = new NmeaEmulator(10, navigator, start);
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

// --cone: the cone planter plugin on its emulator, printing the gates it fires (stubs/Start/ConeRun.cs).
if (args.Contains("--cone"))
    await ConeRun.Start(host);

if (!await host.EnableDevice(attachment))
    log.LogWarning("The GNSS attachment did not enable");

// --gauge (with --map): the stand-in grain gauge tripped by the GNSS attachment, printing its trips (GaugeRun.cs).
if (mapName != null && args.Contains("--gauge"))
    await GaugeRun.Start(host);

// --h2: both H2 plugins on the stand-in grain gauge, printing each cycle's weight (stubs/Start/H2Run.cs).
await using var h2 = args.Contains("--h2") ? await H2Run.Start(host) : null;

if (seconds > 0)
    await Task.Delay(TimeSpan.FromSeconds(seconds));
else
{
    Console.WriteLine("Press Enter to stop.");
    await Task.Run(Console.ReadLine);
}

Console.WriteLine($"{printed} positions received.");
