// Part of the start (--sprayer): the host's part for the sprayer plugin. Loads SprayerPluginCreator, enables the sprayer
// on its hardware emulator (SprayerHardwareEmulator on the VCG emulator base), gives the active map a treatment on each
// plot (alternately A and B, mapped to booms 1 and 2) when it has none, attaches the loaded GNSS attachment to it as the
// host attaches attachments to their plot collector, with the stand-in sensor attachment (stubs/SensorAttachment),
// switches application on in Auto mode and prints the booms it
// switches and the plots it starts and completes.
using System.Collections.Concurrent;
using ELBELIA.Alta.Hosting;
using ELBELIA.Alta.Map;
using ELBELIA.Devices;
using ELBELIA.Gnss.Plugin;
using ELBELIA.Sprayer;
using ELBELIA.Sprayer.Attachment;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Maps;
using Microsoft.Extensions.DependencyInjection;

public static class SprayerRun
{
    /// <summary>The identifier (map column) that holds each plot's treatments.</summary>
    public const string TreatmentId = "Treatment";

    /// <summary>Loads and enables the sprayer plugin and starts applying; null when the sprayer could not be enabled.</summary>
    public static async Task<SprayerDevice?> Start(PluginHost host)
    {
        var plugin = await host.LoadPlugin<SprayerPluginCreator>();
        var sprayer = (SprayerDevice)plugin.Instance!;
        if (!await host.EnableDevice(sprayer, useEmulator: true))
        {
            Console.WriteLine("Sprayer: not enabled");
            return null;
        }

        Console.WriteLine($"Sprayer: {sprayer.ActuatorModules.Count} actuator module(s), booms {string.Join(", ", sprayer.Booms.Select(b => b.DisplayName))}; " +
                          $"lead times start {sprayer.StartLeadTime} ms, stop {sprayer.StopLeadTime} ms");
        foreach (var boom in sprayer.Booms)
        {
            // Printed once the valve has moved (on: closed, off: open), not while it is moving.
            boom.StateChanged += (_, _) =>
            {
                if (boom.IsOn || boom.IsOff)
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff}  boom {boom.BoomNumber} ({boom.DisplayName}) {(boom.IsOn ? "ON" : "off")}");
            };
        }

        var controller = (SprayController)sprayer.SprayController;
        sprayer.PlotStarted += (_, _) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff}  plot {controller.LastGpsPlotStarted} started");
        sprayer.PlotCompleted += (_, _) =>
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff}  plot {controller.LastGpsPlotStarted} completed: treatment {controller.ActiveTreatmentsString ?? "none"}, sprayed {controller.SprayTime} ms");
            // The host's harvest screen moves the navigator on once a plot is complete.
            _ = host.Navigator.MoveNext();
        };

        if (host.Maps.MapAccess.IsLoaded)
        {
            // A treatment on each plot (A and B alternately) unless the map holds one, mapped to booms 1 and 2, as the
            // applicator setup screen maps them; saving the treatment id makes it the one applied.
            var storage = host.Maps.MapAccess.Storage;
            var size = (await storage.GetMapInfo()).MapSize;
            for (var range = 1; range <= size.RangesDeep; range++)
            {
                for (var row = 1; row <= size.RowsWide; row++)
                {
                    var key = new IdentifierDataKey(TreatmentId, new PlotKey(new PlotPosition(range, row)));
                    if ((await storage.GetIdentifierData(key))?.Value == null)
                    {
                        await storage.SaveIdentifierData(key, (range + row) % 2 == 0 ? "A" : "B");
                    }
                }
            }

            // The sensor data the sprayer saves for each plot once it has left it (the average pressure, each boom's
            // application and flow rate), read back from the map once all of a plot's are in: the pressure and the
            // rates of the booms that sprayed.
            var sensorTraits = sprayer.BoomSensorDataList.SelectMany(b => new[] { b.ApplicationRateProperty.Name, b.FlowRateProperty.Name })
                .Prepend(sprayer.PressureProperty.Name).ToList();
            var printed = new ConcurrentDictionary<PlotKey, bool>();
            storage.TraitDataChanged += async (_, e) =>
            {
                var plot = e.DataKey.Key;
                if (await storage.GetPlotData(new(sensorTraits[0], plot)) is null || printed.ContainsKey(plot))
                    return;
                var values = new List<(string Trait, double Value)>();
                foreach (var trait in sensorTraits)
                {
                    if ((await storage.GetPlotData(new(trait, plot)))?.NumericValue is { } value)
                        values.Add((trait, value));
                }

                if (values.Count == sensorTraits.Count && printed.TryAdd(plot, true))
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff}  plot {plot.Range},{plot.Row} sensor data recorded: " +
                                      string.Join("; ", values.Where((v, i) => i == 0 || v.Value != 0).Select(v => $"{v.Trait} = {v.Value:0.###}")));
            };

            var maps = plugin.Services!.GetRequiredService<ISprayerMapProvider>();
            await maps.SaveTreatmentIdMap(TreatmentId, new Dictionary<string, int> { ["A"] = 1, ["B"] = 2 });
            await maps.SaveActiveTreatmentId(TreatmentId);
        }

        if (host.Devices.OfType<GnssAttachment>().FirstOrDefault() is { } attachment)
        {
            await sprayer.AttachDevice(attachment);
        }

        // The sensor attachment (another plugin's device, a stand-in here): the sprayer then monitors its pressure and
        // flow sensors and saves each plot's sensor data to the map and the backup log.
        var sensors = new SprayerSensorAttachment(host.LoggerFactory);
        if (await host.EnableDevice(sensors))
        {
            await sprayer.AttachDevice(sensors);
        }

        // The navigator names its passes as the map screen shows them, which is how the applicator reads them.
        host.Navigator.ScreenDirections = true;
        host.Navigator.Reset();
        sprayer.SprayMode = sprayer.GnssAttachment is null ? SprayMode.Manual : SprayMode.Auto;
        sprayer.CollectionMode = CollectionMode.Test;
        await sprayer.StartCollection();
        Console.WriteLine($"Sprayer: applying in {sprayer.SprayMode} mode" +
                          (sprayer.SprayMode == SprayMode.Auto ? $", treatment id {TreatmentId} (A on boom 1, B on boom 2)" : " (manual cycles)"));
        return sprayer;
    }
}
