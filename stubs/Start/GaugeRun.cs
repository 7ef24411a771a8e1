// Part of the start (--gauge, with --map): the host's part for a grain gauge that the GNSS attachment trips. Enables the
// stand-in grain gauge (stubs/Host/Devices/GrainGageStandIn.cs), attaches the loaded GNSS attachment to it with distance
// tripping on (two trips in each plot of the host's default length) and a remote enter as the additional trip action,
// switches collection on and starts harvest as the host's harvest does, and prints each trip cycle and remote enter.
using ELBELIA.Alta.Hosting;
using ELBELIA.Devices;
using ELBELIA.Gnss.Plugin;

public static class GaugeRun
{
    /// <summary>The distance between trips (m): two trips in a 6.096 m plot.</summary>
    private const double TripDistance = 2.5;

    /// <summary>Enables the stand-in gauge and starts harvest with the GNSS attachment tripping it; null when not enabled.</summary>
    public static async Task<GrainGageStandIn?> Start(PluginHost host)
    {
        var gauge = new GrainGageStandIn(host.LoggerFactory);
        if (!await host.EnableDevice(gauge))
        {
            Console.WriteLine("Grain gauge: not enabled");
            return null;
        }

        var attachment = host.Devices.OfType<GnssAttachment>().Single();
        await attachment.AttachToCollector(gauge);
        var tripper = (GrainGageDistanceTripper)attachment.DistanceTripper;
        tripper.IsDistanceTripEnabled = true;
        tripper.TripDistance = TripDistance;
        attachment.AdditionalTripAction = AdditionalTripAction.RemoteEnter;
        gauge.CycleCompleted += (_, e) =>
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff}  {(e.FlushCycle ? "remote enter: flush" : "trip")} cycle {e.CurrentCycle} (plot {host.Navigator.CurrentObserverPlot})");
            // The host's harvest screen moves the navigator on once a plot is complete (flushed).
            if (e.FlushCycle)
                _ = host.Navigator.MoveNext();
        };

        // Harvest as the host starts it: collection on, the attachment set up for it, the navigator at its first plot,
        // Start pressed (the harvest screen then shows the cycle button).
        gauge.SetCollection(true);
        await attachment.SetupForCollect();
        host.Navigator.Reset();
        await host.CycleButton.ClickButtonCommand.ExecuteAsync(null);
        host.CycleButton.IsStartVisible = false;
        Console.WriteLine($"Grain gauge: tripped every {TripDistance} m, a remote enter at each alley centre");
        return gauge;
    }
}
