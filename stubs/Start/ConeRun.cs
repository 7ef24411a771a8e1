// Part of the start (--cone): the host's part for the cone planter plugin. Loads ConePluginCreator, enables the cone on
// its hardware emulator (ConeHardwareEmulator on the VCG emulator base), attaches the loaded GNSS attachment to it as the
// host attaches attachments to their plot collector, switches planting collection on and prints the gates it fires
// and the plots it starts and completes, moving the host's navigator on after each.
using ELBELIA.Alta.Hosting;
using ELBELIA.Cone;
using ELBELIA.Cone.Device;
using ELBELIA.Devices;
using ELBELIA.Gnss.Plugin;

public static class ConeRun
{
    /// <summary>Loads and enables the cone plugin and starts planting; null when the cone could not be enabled.</summary>
    public static async Task<ConeDevice?> Start(PluginHost host)
    {
        var plugin = await host.LoadPlugin<ConePluginCreator>();
        var cone = (ConeDevice)plugin.Instance!;
        if (!await host.EnableDevice(cone, useEmulator: true))
        {
            Console.WriteLine("Cone planter: not enabled");
            return null;
        }

        Console.WriteLine($"Cone planter: {cone.Actuators.Count} gates ({string.Join(", ", cone.Actuators.Select(a => a.DisplayName))}); " +
                          $"lead times cone {cone.ConeStartLeadTime} ms, alley {cone.AlleyMarkerStartLeadTime}/{cone.AlleyMarkerStopLeadTime} ms, " +
                          $"{cone.PlotsPerPass} plot(s) per pass");
        foreach (var gate in cone.Actuators)
        {
            gate.StateChanged += (_, _) =>
            {
                if (gate.IsOn || gate.IsOff)
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff}  {gate.DisplayName} {(gate.IsOn ? "on" : "off")}");
            };
        }

        var controller = (ConeController)cone.ConeController;
        cone.PlotStarted += (_, e) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff}  plot {controller.LastGpsPlotStarted} started (observer {e.Observer})");
        cone.PlotCompleted += (_, e) =>
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff}  plot {controller.LastGpsPlotStarted} planted (observer {e.Observer})");
            // The host's harvest screen moves the navigator on once a plot is complete.
            _ = host.Navigator.MoveNext();
        };

        if (host.Devices.OfType<GnssAttachment>().FirstOrDefault() is { } attachment)
        {
            await cone.AttachDevice(attachment);
        }

        host.Navigator.Reset();
        cone.CollectionMode = CollectionMode.Target;
        await cone.StartCollection();
        Console.WriteLine(cone.GnssAttachment is null
            ? "Cone planter: planting on manual cycles (no GNSS attachment)"
            : "Cone planter: planting from the GNSS position");
        return cone;
    }
}
