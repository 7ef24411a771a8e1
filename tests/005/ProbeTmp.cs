using ELBELIA.Devices;
using ELBELIA.Sprayer.Device;
using Embedded.Tests.Gnss;
using Xunit;
using Xunit.Abstractions;
namespace Embedded.Tests.Sprayer;
[Collection(GnssCollection.Name)]
public class ProbeTmp(ITestOutputHelper o)
{
    [Fact]
    public async Task Probe()
    {
        await using var s = await SprayerHost.Load();
        await s.Enable();
        await s.Field(new[] { "A", "B" }, new Dictionary<string, int> { ["A"] = 1, ["B"] = 2 });
        var emulator = await s.Drive(2);
        var sprayer = s.Sprayer;
        await sprayer.AttachDevice(s.Gnss.Attachment);
        sprayer.SprayMode = SprayMode.Auto;
        sprayer.CollectionMode = CollectionMode.Test;
        await sprayer.StartCollection();
        s.Gnss.Host.Navigator.ScreenDirections = true;
        s.Gnss.Host.Navigator.Reset();
        var c = (SprayController)sprayer.SprayController;
        int n = 0, nn = 0;
        ((ELBELIA.Gnss.Plugin.IGnssPlugin)s.Gnss.Attachment).FieldObserver.AdjustPositionChanged += (_, e) => { n++; if (e.Location != null) nn++; };
        var errs = new System.Collections.Concurrent.ConcurrentQueue<string>();
        AsyncAwaitBestPractices.SafeFireAndForgetExtensions.SetDefaultExceptionHandling(e => errs.Enqueue(e.ToString()));
        emulator.Unpause();
        await Task.Delay(7000);
        var t = typeof(SprayController);
        o.WriteLine($"adjust {n} nonnull {nn} enabled {c.IsEnabled} fo {t.GetProperty("FieldObserver", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)!.GetValue(c)} gps {c.GpsPlot} treat {c.ActiveSprayTreatmentId} mode {sprayer.SprayMode} ga {sprayer.GnssAttachment} north {s.North()}");
        var f = System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance;
        o.WriteLine($"wait {t.GetField("_waitingForNextPlot", f)!.GetValue(c)} pause {t.GetField("_pauseSprayingNewPlots", f)!.GetValue(c)} map {string.Join(",", ((IReadOnlyDictionary<string,int>)t.GetField("_currentTreatmentMap", f)!.GetValue(c)!).Select(kv => kv.Key + "=" + kv.Value))} booms {string.Join(",", sprayer.Booms.Select(b => b.BoomNumber + ":" + b.DisplayName))} cycling {sprayer.IsCycling} last {c.LastGpsPlotStarted}");
        var maps = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<ELBELIA.Sprayer.Maps.ISprayerMapProvider>(s.Services);
        o.WriteLine("plot treatments: " + string.Join(",", await maps.GetPlotTreatments("Treatment", new ELBELIA.Alta.Map.PlotPosition(1, 1))) + " nav " + s.Gnss.Host.Navigator.CurrentObserverPlot);
        foreach (var e in errs.Distinct().Take(3)) o.WriteLine("ERR " + e);
        foreach (var l in s.Gnss.Log.Where(l => l.Contains("SprayController") || l.Contains("Error")).Take(30)) o.WriteLine(l);
    }
}
