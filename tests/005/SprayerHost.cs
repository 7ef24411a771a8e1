// Test-side pieces for the sprayer plugin: the host stand-in with the GNSS attachment loaded (the sprayer needs it) and
// the sprayer plugin loaded as the host loads it; a field of plots with an AB line and a treatment on each plot; the
// booms' switching recorded with where the GNSS emulator was.
using System.Collections.Concurrent;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Devices;
using ELBELIA.Gnss.Plugin;
using ELBELIA.Plugins.Hosting;
using ELBELIA.Sprayer;
using ELBELIA.Sprayer.Device;
using Embedded.Tests.Gnss;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Embedded.Tests.Sprayer;

internal sealed class SprayerHost : IAsyncDisposable
{
    /// <summary>The bottom left of the field; its AB line runs north along the field's left edge.</summary>
    public static readonly GnssPosition PointA = new(41.751367, -111.811878, 1400);

    private SprayerHost(GnssPluginHost gnss, Plugin<IDevice> plugin)
    {
        Gnss = gnss;
        Plugin = plugin;
    }

    public GnssPluginHost Gnss { get; }

    public Plugin<IDevice> Plugin { get; }

    public SprayerDevice Sprayer => (SprayerDevice)Plugin.Instance!;

    public IServiceProvider Services => Plugin.Services!;

    /// <summary>A host in a fresh folder with the GNSS attachment and the sprayer plugins loaded.</summary>
    public static async Task<SprayerHost> Load()
    {
        var gnss = await GnssPluginHost.Load();
        var plugin = await gnss.Host.LoadPlugin<SprayerPluginCreator>();
        return new SprayerHost(gnss, plugin);
    }

    /// <summary>The sprayer enabled on its hardware emulator.</summary>
    public async Task Enable()
    {
        Assert.True(await Gnss.Host.EnableDevice(Sprayer, useEmulator: true),
            "the sprayer did not enable on its emulator:\n" + string.Join("\n", Gnss.Log.Where(l => !l.StartsWith("Debug") && !l.StartsWith("Trace")).TakeLast(30)));
    }

    /// <summary>
    /// A map of <paramref name="treatments" />.Length ranges x 1 row made active, with its AB line, the treatment of each
    /// range in the identifier "Treatment", and the treatments mapped to booms (<paramref name="booms" />).
    /// </summary>
    public async Task Field(string[] treatments, IDictionary<string, int> booms)
    {
        var host = Gnss.Host;
        await host.CreateAndActivateMap("field", treatments.Length, 1);
        var storage = host.Maps.MapAccess.Storage;
        var b = GeoMath.GetDestinationCoordinate(PointA, 0, 13);
        await storage.SaveABLines(new[]
        {
            new FieldABLine(new Point2D(PointA.Longitude, PointA.Latitude), new Point2D(b.Longitude, b.Latitude),
                ABLineOrientation.BottomLeftToTopLeft, treatments.Length, 1)
        });
        for (var range = 1; range <= treatments.Length; range++)
        {
            await storage.SaveIdentifierData(new IdentifierDataKey("Treatment", new PlotKey(new PlotPosition(range, 1))), treatments[range - 1]);
        }

        var observer = Gnss.Host.FindPlugin<GnssAttachmentPluginCreator>()!.Services!.GetRequiredService<IFieldObserver>();
        await Wait.Until(() => observer.FieldCreator != null, what: "the field observer of the map with an AB line");
        var maps = Services.GetRequiredService<ELBELIA.Sprayer.Maps.ISprayerMapProvider>();
        await maps.SaveTreatmentIdMap("Treatment", booms);
        await maps.SaveActiveTreatmentId("Treatment");
    }

    /// <summary>The GNSS emulator (paused) driving north at <paramref name="metersPerSecond" /> from 6 m before the field, in the middle of row 1.</summary>
    public async Task<NmeaEmulator> Drive(double metersPerSecond)
    {
        var start = GeoMath.GetDestinationCoordinate(GeoMath.GetDestinationCoordinate(PointA, 90, 0.762), 180, 6);
        var emulator = await Gnss.FeedEmulator(Gnss.Attachment, new ManualEmulatorNavigator(metersPerSecond, 0),
            new GnssPosition(start.Latitude, start.Longitude, 1400));
        Assert.True(await Gnss.Host.EnableDevice(Gnss.Attachment));
        return emulator;
    }

    /// <summary>Metres north of the field's bottom edge where the emulator now is.</summary>
    public double North()
    {
        var module = (GnssModule)Gnss.Attachment.GnssModule;
        return GeoMath.GetDistance(PointA, new Point2D(PointA.Longitude, module.Latitude)).Meters * (module.Latitude < PointA.Latitude ? -1 : 1);
    }

    /// <summary>
    /// Auto mode as the host's harvest starts it: the GNSS attachment (and any other) attached, the navigator at its
    /// first stop naming its passes as the map screen shows them (the applicator reads them so), collection on.
    /// </summary>
    public async Task StartAutoMode(params IPlotCollectorAttachment[] others)
    {
        await Sprayer.AttachDevice(Gnss.Attachment);
        foreach (var other in others)
            await Sprayer.AttachDevice(other);
        Sprayer.SprayMode = SprayMode.Auto;
        Sprayer.CollectionMode = CollectionMode.Test;
        Gnss.Host.Navigator.ScreenDirections = true;
        Gnss.Host.Navigator.Reset();
        await Sprayer.StartCollection();
    }

    /// <summary>Records each boom's switching (boom number, on, metres north) until disposed.</summary>
    public BoomLog RecordBooms() => new(this);

    public ValueTask DisposeAsync() => Gnss.DisposeAsync();

    internal sealed class BoomLog : IDisposable
    {
        private readonly CancellationTokenSource _stop = new();

        public BoomLog(SprayerHost host)
        {
            var last = new Dictionary<int, bool>();
            _ = Task.Run(async () =>
            {
                while (!_stop.IsCancellationRequested)
                {
                    foreach (var boom in host.Sprayer.Booms)
                    {
                        // A boom counts as switched when the command is sent (the valve then takes its transition time).
                        var on = boom.IsOnPending || boom.IsOn && !boom.IsOffPending;
                        if (last.TryGetValue(boom.BoomNumber, out var was) ? was != on : on)
                        {
                            Switches.Enqueue((boom.BoomNumber, on, host.North()));
                        }

                        last[boom.BoomNumber] = on;
                    }

                    await Task.Delay(5);
                }
            });
        }

        public ConcurrentQueue<(int Boom, bool On, double North)> Switches { get; } = new();

        public void Dispose() => _stop.Cancel();
    }
}
