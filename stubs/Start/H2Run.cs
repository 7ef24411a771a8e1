// Part of the start (--h2): the host's part for the H2 generic plugins. Puts a stand-in H-Series gauge on each
// device's CAN bus (the plot collector's and the attachment's), loads H2GenericPlotCollectorDeviceCreator and
// H2GenericAttachmentDeviceCreator, enables both devices, attaches the attachment to the plot collector as the host
// attaches attachments, switches collection on and cycles both: the collector on a click of the host's cycle button, the
// attachment on an enter press. Each cycle's weight, as the devices aggregate it, is printed.
using ELBELIA.Alta.Hosting;
using ELBELIA.Devices;
using ELBELIA.Devices.Plugin.H2.Generic.Attachment;
using ELBELIA.Devices.Plugin.H2.Generic.PlotCollector;
using ELBELIA.Devices.VCG;

public static class H2Run
{
    /// <summary>The weights the stand-in gauges report, cycle after cycle (kg).</summary>
    private static readonly double[] Weights = [1.215, 1.340, 1.180, 1.405, 1.260];

    /// <summary>
    /// Loads and enables both H2 plugins on their stand-in gauges and starts cycling them every
    /// <paramref name="cyclePeriod" />; dispose the result to stop. Null when a device could not be enabled.
    /// </summary>
    public static async Task<IAsyncDisposable?> Start(PluginHost host, TimeSpan? cyclePeriod = null)
    {
        var collectorGauge = new H2GaugeStandIn("Generic Harvest") { GrainGageType = GrainGageType.GenericHarvest };
        var attachmentGauge = new H2GaugeStandIn("Generic Attachment") { GrainGageType = GrainGageType.GenericAttachment };
        var run = new Run(collectorGauge, attachmentGauge);

        await host.LoadPlugin<H2GenericPlotCollectorDeviceCreator>();
        await host.LoadPlugin<H2GenericAttachmentDeviceCreator>();
        var collector = host.Devices.OfType<H2GenericPlotCollectorDevice>().Single();
        var attachment = host.Devices.OfType<H2GenericAttachmentDevice>().Single();
        if (!await host.EnableDevice(collector) || !await host.EnableDevice(attachment))
        {
            Console.WriteLine("H2 generic: not enabled");
            await run.DisposeAsync();
            return null;
        }

        await collector.AttachDevice(attachment);
        Console.WriteLine($"H2 generic: {collector.DisplayName} ({collector.GrainGageType}) with {attachment.DisplayName} " +
                          $"({attachment.GrainGageType}) attached; evacuation delay {attachment.VcgCommands.WeightSensor.EvacuationDelay.Value} ms");

        collector.CycleCompleted += (_, e) =>
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff}  {collector.DisplayName} cycle {e.CurrentCycle} observer {e.Observer}: " +
                              $"{collector.GetCycleValue(collector.Weight, e.Observer, e.CurrentCycle, 0, 0).Value:0.000} kg");
        attachment.CycleCompleted += (_, e) =>
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff}  {attachment.DisplayName} cycle {e.CurrentCycle}: " +
                              $"{attachment.GetCycleValue(attachment.Weight, e.Observer, e.CurrentCycle, 0, 0).Value:0.000} kg " +
                              $"(evac lock {attachmentGauge.Lock})");

        // The host harvests on an active map, moving its navigator on after each plot: without --map, a map of its own.
        if (!host.Maps.MapAccess.IsLoaded)
        {
            await host.CreateAndActivateMap("h2", 20, 1);
        }

        collector.PlotCompleted += (_, _) => _ = host.Navigator.MoveNext();
        host.Navigator.Reset();
        await collector.StartCollection();
        // Start pressed: the harvest screen then shows the cycle button, whose clicks cycle the collector.
        await host.CycleButton.ClickButtonCommand.ExecuteAsync(null);
        host.CycleButton.IsStartVisible = false;
        Console.WriteLine("H2 generic: collecting");
        run.Cycle(host, collector, attachment, cyclePeriod ?? TimeSpan.FromSeconds(1.5));
        return run;
    }

    private sealed class Run(H2GaugeStandIn collectorGauge, H2GaugeStandIn attachmentGauge) : IAsyncDisposable
    {
        private readonly CancellationTokenSource _stop = new();
        private Task _cycling = Task.CompletedTask;

        public void Cycle(PluginHost host, H2GenericPlotCollectorDevice collector, H2GenericAttachmentDevice attachment, TimeSpan period) =>
            _cycling = Task.Run(async () =>
            {
                for (var i = 0; !_stop.IsCancellationRequested; i++)
                {
                    collectorGauge.SetCycleWeights(Weights[i % Weights.Length]);
                    attachmentGauge.SetCycleWeights(Weights[(i + 2) % Weights.Length] / 4);
                    if (!collector.IsPlotInProgress)
                    {
                        await host.CycleButton.ClickButtonCommand.ExecuteAsync(null);
                    }

                    await attachment.HandleEnterPress();
                    await Task.Delay(period, _stop.Token).ContinueWith(_ => { });
                }
            });

        public async ValueTask DisposeAsync()
        {
            await _stop.CancelAsync();
            await _cycling;
            await collectorGauge.DisposeAsync();
            await attachmentGauge.DisposeAsync();
        }
    }
}
