// Treatment maps (plot treatments parsed from the map's identifier data), map export rows, the spatial
// repetition setting: through the sprayer's map provider, map services and spatial settings on the host's map.
using DorneBex.Mvvm;
using ELBELIA.Alta.Hosting;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Sprayer;
using ELBELIA.Sprayer.Maps;
using Embedded.Tests.Gnss;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Embedded.Tests.Sprayer;

[Collection(GnssCollection.Name)]
public class SprayerMapTests
{
    /// <summary>
    /// A unique temporary folder per host, so no two tests share map storage.
    /// </summary>
    private static PluginHost NewHost() => new(Path.Combine(Path.GetTempPath(), "t005m-" + Guid.NewGuid().ToString("N")));

    [Fact]
    public async Task Plot_treatments_are_parsed_from_the_active_treatment_identifier()
    {
        await using var host = NewHost();
        await host.CreateAndActivateMap("field", 2, 2);
        var storage = host.Maps.MapAccess.Storage;
        // Split on '+' and ',' and trimmed, with empty and repeated entries dropped and first-seen
        // order kept: A, B, C.
        await storage.SaveIdentifierData(new IdentifierDataKey("Trt", new PlotKey(1, 1)), "A+B, B,,C ");
        // A second identifier that the treatment id lists below must leave out.
        await storage.SaveIdentifierData(new IdentifierDataKey("StdId", new PlotKey(1, 1)), "7");
        var provider = ActivatorUtilities.CreateInstance<SprayerMapProvider>(host.Services);

        await provider.SaveActiveTreatmentId("Trt");
        // C is mapped to 0 and is still parsed as a treatment.
        await provider.SaveTreatmentIdMap("Trt", new Dictionary<string, int> { ["A"] = 1, ["B"] = 2, ["C"] = 0 });

        Assert.Equal(["A", "B", "C"], await provider.GetPlotTreatments(new PlotPosition(1, 1)));
        // A plot with no identifier data gives an empty list, not null.
        Assert.Empty(await provider.GetPlotTreatments(new PlotPosition(2, 2)));
        Assert.Equal(2, provider.ActiveTreatmentIdMapping["B"]);
        Assert.Equal(["Trt"], await provider.GetPossibleTreatmentIds());
        Assert.Equal(["Trt"], await provider.GetSelectableTreatmentIds());
    }

    [Fact]
    public async Task Export_puts_time_position_and_pressure_first_then_each_boom_rate_before_its_flow()
    {
        await using var s = await SprayerHost.Load();
        var host = s.Gnss.Host;
        await host.CreateAndActivateMap("field", 1, 2);
        var storage = host.Maps.MapAccess.Storage;
        var plot = new PlotKey(1, 1);
        // Saved in scrambled order. The value v{i} marks each name's index here, so the export row
        // shows the reordering.
        string[] names = ["Boom2FlowRate", "Boom1FlowRate", "Pressure", "Applicator Boom1ApplicationRate", "RangeRow", "__Date/Time"];
        for (var i = 0; i < names.Length; i++)
        {
            await storage.SaveData(new TraitDataKey(names[i], plot), $"v{i}");
        }

        var file = Path.Combine(host.RootDirectory, "export.csv");
        var exporter = host.GetService<IMapManagementService>(s.Plugin)!.CreateExporter(host.Maps.MapAccess, SubMapIdentifier.None,
            names.Select(n => new SpatialAttribute(n, SpatialAttributeType.Trait)).ToList(), host.LoggerFactory);
        await exporter.Export(file);

        var lines = await File.ReadAllLinesAsync(file);
        Assert.Equal("__Date/Time,RangeRow,Pressure,Applicator Boom1ApplicationRate,Boom1FlowRate,Boom2FlowRate", lines[0]);
        // Index order after sorting: date/time (5), RangeRow (4), Pressure (2), Boom1 rate (3),
        // Boom1 flow (1), Boom2 flow (0).
        Assert.Equal("v5,v4,v2,v3,v1,v0", lines[1]);
        // Plot (1,2) has no data, which exports as a row of six empty fields.
        Assert.Equal(",,,,,", lines[2]);
    }

    [Fact]
    public async Task The_picked_repetition_is_kept_in_the_map_and_shown_again()
    {
        await using var host = NewHost();
        await host.CreateAndActivateMap("field", 1, 1);
        const string trait = "ActiveTreatment_Trt";
        // Repetitions are keyed by date. Each one holds a different value for the same trait and
        // plot.
        var may = new RepetitiveId(new DateTime(2026, 5, 1));
        var june = new RepetitiveId(new DateTime(2026, 6, 1));
        await host.Maps.MapAccess.Storage.SaveData(new TraitDataKey(trait, may, new PlotKey(1, 1)), "A");
        await host.Maps.MapAccess.Storage.SaveData(new TraitDataKey(trait, june, new PlotKey(1, 1)), "B");
        var dispatcher = host.Services.GetRequiredService<IAsyncDispatcher>();

        async Task<SprayerSpatialSettings> Open()
        {
            var settings = new SprayerSpatialSettings(host.Maps.MapAccess, trait, dispatcher, host.LoggerFactory);
            await settings.OnAppeared(new SprayerSpatialSettingsMessage(settings));
            return settings;
        }

        var first = await Open();
        Assert.Equal(RepetitiveId.Today, first.SelectedRepId);
        var setting = Assert.IsType<SelectableMapSetting<RepetitiveId>>(Assert.Single(first.Settings));
        // Listed newest first, with Today last.
        Assert.Equal([june, may, RepetitiveId.Today], setting.Values);
        var changed = false;
        first.SettingsChanged += (_, _) => changed = true;
        setting.DisplayValue = may;
        await first.SelectOk();

        Assert.True(changed);
        Assert.Equal(may, first.SelectedRepId);
        // A new settings object reads the picked repetition back from the map.
        Assert.Equal(may, (await Open()).SelectedRepId);
    }
}
