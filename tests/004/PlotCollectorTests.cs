using Xunit;
using ELBELIA.Devices;
using ELBELIA.Devices.Scripting;
using Embedded.Tests.Gnss;

namespace Embedded.Tests.H2;

[Collection(GnssCollection.Name)]
public class PlotCollectorTests
{
    [Fact]
    public async Task SubSampleWeightIsTheMedianOfTheChamberWeights()
    {
        await using var h2 = await H2PluginHost.Load();
        var collector = h2.Collector;
        Assert.True(await h2.Host.EnableDevice(collector));
        Assert.True(collector.SubSampleWeightEnabled.TrySetValue(true));
        // The sub-sample weight is listed as a data source only while it is enabled.
        Assert.Contains(collector.SubSampleWeight, collector.DataSources);
        await collector.StartCollection();
        await Wait.Until(() => h2.CollectorGauge.InHarvest, what: "harvest mode");
        // Sorted, the weights are 0.25, 0.58, 0.61, 0.9, so the median is (0.58 + 0.61) / 2 =
        // 0.595.
        h2.CollectorGauge.SetChamberWeights(0.61, 0.25, 0.58, 0.9);

        await collector.ManualCycle();
        await Wait.Until(() => !collector.IsPlotInProgress && h2.CollectorGauge.Cycles.Count == 1, what: "the plot");

        Assert.Equal(0.595, (double)collector.GetCycleValue(collector.SubSampleWeight, 1, 1, 1, 1).Value!, 3);
        Assert.True(collector.SubSampleWeightEnabled.TrySetValue(false));
        Assert.DoesNotContain(collector.SubSampleWeight, collector.DataSources);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CalibrationScriptsTakeOverTheGaugesCalibration(bool scriptFails)
    {
        await using var h2 = await H2PluginHost.Load();
        var collector = h2.Collector;
        H2PluginHost.WriteScript(collector.ConfigurationRoot, "Calibration.py");
        H2PluginHost.WriteScript(collector.ConfigurationRoot, "CalibrationSample.py");
        var expectedDuringScript = new List<bool>();
        h2.Scripts.SetScript("Calibration.py", _ =>
        {
            // The flag is recorded while the script runs; it must be set once and cleared
            // afterwards even when the script throws.
            expectedDuringScript.Add(collector.Commands.H2StateInfo.ExternalHarvestCyclesExpected);
            return scriptFails ? throw new InvalidOperationException("no gauge") : Task.CompletedTask;
        });
        IReadOnlyDictionary<string, object?>? sampleVariables = null;
        h2.Scripts.SetScript("CalibrationSample.py", context =>
        {
            sampleVariables = context.Variables;
            return Task.CompletedTask;
        });
        Assert.True(await h2.Host.EnableDevice(collector));

        if (scriptFails)
        {
            // A throwing script surfaces as ScriptException.
            await Assert.ThrowsAsync<ScriptException>(collector.RunCalibrationCycle);
        }
        else
        {
            await collector.RunCalibrationCycle();
        }

        // A null known moisture reaches the sample script as -1.
        await collector.ProcessCalibrationSample(null, 76.5);

        Assert.Equal([true], expectedDuringScript);
        Assert.False(collector.Commands.H2StateInfo.ExternalHarvestCyclesExpected);
        Assert.Equal(-1d, sampleVariables!["knownMoisture"]);
        Assert.Equal(76.5, sampleVariables["knownTestWeight"]);
        // With calibration scripts in place, the gauge is never told to capture data.
        Assert.DoesNotContain(ELBELIA.Devices.VCG.Commands.Rpdo1Command.Commands.TriggerDataCapture, h2.CollectorGauge.ReceivedCommands);
    }
}
