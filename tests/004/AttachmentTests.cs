/*
 * Runs the H2 generic attachment and collector plugins through H2PluginHost and checks them
 * against their gauges: plugin services and teardown, the Enter-press cycle (start delay, evac
 * lock, stored weight, tare), twin-mode weighing through the collector, lock release after a
 * failed plot script, and two Enter presses that run one after the other. Each test loads its own
 * host and disposes it at the end, and the cycle tests first call EnableAttachAndCollect.
 */
using Xunit;
using System.Diagnostics;
using DorneBex.Mvvm;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using ELBELIA.Devices;
using ELBELIA.Devices.Plugin.H2.Generic.Attachment;
using ELBELIA.Devices.VCG;
using Embedded.Tests.Gnss;

namespace Embedded.Tests.H2;

/// <summary>
/// Sharing the GNSS collection keeps xUnit from running these tests in parallel with the other
/// classes in that collection.
/// </summary>
[Collection(GnssCollection.Name)]
public class AttachmentTests
{
    [Fact]
    public async Task BothPluginsLoadRegisterAndAreDestroyed()
    {
        var h2 = await H2PluginHost.Load();
        // The block disposes the host after UnloadAll has already emptied its plugin list.
        await using (h2)
        {
            var attachmentPlugin = h2.Host.FindPlugin<H2GenericAttachmentDeviceCreator>()!;
            Assert.NotNull(h2.Host.GetService<IDiagnosticsProvider>(attachmentPlugin));
            Assert.NotNull(h2.Host.GetService<ISettingPanelProvider>(attachmentPlugin));
            Assert.IsType<H2GenericHarvestServices>(h2.Host.GetService<IHarvestService>(attachmentPlugin));

            Assert.True(await h2.Host.EnableDevice(h2.Collector));
            Assert.True(await h2.Host.EnableDevice(h2.Attachment));
            await h2.Collector.AttachDevice(h2.Attachment);
            await Wait.Until(() => TitleBar.AddedTexts.Any(t => t.Contains(nameof(GrainGageType.GenericAttachment))), what: "the gauge type in the title bar");

            // Kept before unloading so the collector's state can still be checked once the host
            // holds no plugins.
            var collector = h2.Collector;
            await h2.Host.UnloadAll();
            Assert.False(collector.IsEnabled);
            Assert.Null(collector.CommandProcessor);
            Assert.Empty(h2.Host.Plugins);
            Assert.DoesNotContain(TitleBar.AddedTexts, t => t.Contains(nameof(GrainGageType.GenericAttachment)));
        }
    }

    [Fact]
    public async Task AttachmentCyclesOnEnterUnderTheEvacLockAfterItsDelayAndTares()
    {
        await using var h2 = await H2PluginHost.Load();
        await h2.EnableAttachAndCollect();
        Assert.Equal(100, h2.AttachmentGauge.GetSdo(ELBELIA.Devices.VCG.Commands.H2Sdo.EvacuationDelay));
        // The elapsed-time check below expects at least 1000 ms, so this delay counts
        // milliseconds.
        Assert.True(h2.Attachment.CycleStartDelay.TrySetValue(1000));
        h2.AttachmentGauge.SetCycleWeights(2.5);

        var pressed = Stopwatch.StartNew();
        await h2.Attachment.HandleEnterPress();
        // Both conditions are needed: a recorded cycle alone may come before the attachment has
        // finished processing it.
        await Wait.Until(() => h2.AttachmentGauge.Cycles.Count == 1 && !h2.Attachment.IsProcessing, what: "the attachment's cycle");

        Assert.True(pressed.ElapsedMilliseconds >= 1000, "cycle start delay");
        await Wait.Until(() => h2.AttachmentGauge.Lock == CycleLock.None, what: "evac unlock");
        // One cycle takes the evac lock once and releases it once.
        Assert.Equal([CycleLock.EvacLock, CycleLock.None], h2.AttachmentGauge.LockHistory);
        Assert.True(h2.Attachment.VcgCommands.H2StateInfo.LastEvacConfirmationHandled);
        Assert.Equal(2.5, (double)h2.Attachment.GetPlotValue(h2.Attachment.Weight, 1, 1, 1, 1)!.Value!, 3);
        // The Enter press cycles only the attachment's gauge, never the collector's.
        Assert.Empty(h2.CollectorGauge.Cycles);

        await h2.Attachment.Tare();
        await Wait.Until(() => h2.AttachmentGauge.TareCount == 1, what: "the tare");
    }

    [Fact]
    public async Task InTwinModeTheAttachmentWeighsTheCollectorsSecondObserver()
    {
        await using var h2 = await H2PluginHost.Load();
        await h2.EnableAttachAndCollect();
        Assert.True(h2.Attachment.TwinModeEnabled.TrySetValue(true));
        Assert.Equal(2, h2.Collector.TotalObservers);
        h2.CollectorGauge.CycleDuration = TimeSpan.FromMilliseconds(200);
        h2.CollectorGauge.SetCycleWeights(10.0);
        h2.AttachmentGauge.SetCycleWeights(3.0);
        var completed = new List<int>();
        // Completions are added under the lock and read under it in the waits, since the handler
        // may run off the test thread.
        h2.Collector.PlotCompleted += (_, e) => { lock (completed) completed.Add(e.Observer); };

        await h2.Collector.ManualCycle();
        await Wait.Until(() => { lock (completed) return completed.Count == 2; }, what: "both observers' plots");

        // Observer 1 takes the collector gauge's 10.0 and observer 2 the attachment gauge's 3.0.
        Assert.Equal([1, 2], completed);
        Assert.Equal(10.0, (double)h2.Collector.GetPlotValue(h2.Collector.Weight, 1, 1, 1, 1)!.Value!, 3);
        Assert.Equal(3.0, (double)h2.Collector.GetPlotValue(h2.Collector.Weight, 2, 1, 1, 1)!.Value!, 3);
        Assert.Equal([CycleLock.EvacLock, CycleLock.None], h2.AttachmentGauge.LockHistory);

        // The attachment finished that plot first; on the next it finishes last, and its weight is still waited for.
        h2.AttachmentGauge.CycleDuration = TimeSpan.FromMilliseconds(600);
        // 600 ms against the collector's 200 ms, so the attachment now completes after the
        // collector.
        h2.AttachmentGauge.SetCycleWeights(4.0);
        await h2.Collector.ManualCycle();
        await Wait.Until(() => { lock (completed) return completed.Count == 4; }, what: "the next plot's observers");
        // Observer 2 holds the later 4.0, so the slower attachment weight was still waited for and
        // stored.
        Assert.Equal(4.0, (double)h2.Collector.GetPlotValue(h2.Collector.Weight, 2, 1, 1, 1)!.Value!, 3);

        Assert.True(h2.Attachment.TwinModeEnabled.TrySetValue(false));
        Assert.Equal(1, h2.Collector.TotalObservers);
    }

    [Fact]
    public async Task AFailedCycleReleasesTheEvacLock()
    {
        await using var h2 = await H2PluginHost.Load();
        // The throwing script is set up before the devices are enabled, so the first cycle runs
        // it.
        H2PluginHost.WriteScript(h2.Attachment.ConfigurationRoot, "Plot.py");
        h2.Scripts.SetScript("Plot.py", _ => throw new InvalidOperationException("plot script failed"));
        await h2.EnableAttachAndCollect();

        await h2.Attachment.HandleEnterPress();
        // Lock alone can't be waited on, since it is already None before the cycle; two history
        // entries mean locked and then released.
        await Wait.Until(() => h2.AttachmentGauge.LockHistory.Count == 2, what: "lock and unlock");

        Assert.Equal(CycleLock.None, h2.AttachmentGauge.Lock);
        // The failed script leaves no cycle recorded on the gauge.
        Assert.Empty(h2.AttachmentGauge.Cycles);
    }

    [Fact]
    public async Task ASecondEnterPressWaitsForTheCycleInProgress()
    {
        await using var h2 = await H2PluginHost.Load();
        await h2.EnableAttachAndCollect();

        await h2.Attachment.HandleEnterPress();
        // Four strictly alternating entries below show that the second cycle locks only after the
        // first has unlocked.
        await h2.Attachment.HandleEnterPress();
        await Wait.Until(() => h2.AttachmentGauge.Cycles.Count == 2 && h2.AttachmentGauge.LockHistory.Count == 4, what: "two locked cycles");

        Assert.Equal([CycleLock.EvacLock, CycleLock.None, CycleLock.EvacLock, CycleLock.None], h2.AttachmentGauge.LockHistory);
    }
}
