// Load, register, destroy; enable on the emulator; settings file migration; map provider.
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using ELBELIA.Cone;
using ELBELIA.Cone.Device;
using ELBELIA.Cone.Maps;
using ELBELIA.Cone.Settings;
using ELBELIA.Plugins;
using Embedded.Tests.Gnss;
using GARRINIX;
using GARRINIX.Geometry;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Embedded.Tests.Cone;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so they do not contend for the GNSS setup.
/// </summary>
[Collection(GnssCollection.Name)]
public sealed class ConePluginTests
{
    [Fact]
    public async Task Load_RegistersItsServicesUnderTheHostInterfaces_Destroy_LetsTheNextCreateBuildAnew()
    {
        await using var cone = await ConeHost.Load(enable: false);
        var host = cone.Host;

        Assert.Equal(ReservedPluginSubGroups.GrainGageDevice, cone.Plugin.Creator.ConfigurationData["subgroup"]);
        Assert.IsType<ConeHarvestService>(host.GetService<IHarvestService>(cone.Plugin));
        Assert.IsType<ConeHarvestSetup>(host.GetService<IHarvestSetup>(cone.Plugin));
        Assert.IsType<ConeSettingsProvider>(host.GetService<ISettingPanelProvider>(cone.Plugin));
        Assert.NotNull(host.GetService<IDiagnosticsProvider>(cone.Plugin));

        var first = cone.Cone;
        // Until it is destroyed, the creator hands back the instance it already built.
        Assert.Same(first, await cone.Plugin.Creator.CreatePlugin(cone.Plugin.Configuration, cone.Plugin.Services!));
        await cone.Plugin.Creator.DestroyPlugin();
        // After DestroyPlugin, the next create builds a new instance.
        Assert.NotSame(first, await cone.Plugin.Creator.CreatePlugin(cone.Plugin.Configuration, cone.Plugin.Services!));
    }

    [Fact]
    public async Task Enable_FindsTheEightGates_SyncsAndSavesTheSettings()
    {
        await using var cone = await ConeHost.Load();
        var device = cone.Cone;

        Assert.Equal(8, device.Actuators.Count);
        Assert.Equal(new[] { "Cone Actuator", "Splitter Actuator", "Alley Actuator" },
            new[] { device.ConeActuator.DisplayName, device.SplitterActuator.DisplayName, device.AlleyActuator.DisplayName });
        // Enabling writes a seed copy into the install folder if it is missing.
        Assert.True(File.Exists(cone.SeedFile));
        // This reads the live file, not the seed, to see what enabling saved.
        var saved = ConeDeviceSettings.Deserialize(new DorneBex.Core.IO.FilePath(cone.SettingsFile))!;
        Assert.Equal(2, saved.SettingsVersion);
        Assert.Equal(150, device.ConeStartLeadTime);
        Assert.Equal(8, Assert.Single(saved.Modules).Actuators.Count);
        // 1000 is the open state time a fresh settings file gives every gate.
        Assert.All(device.Actuators, a => Assert.Equal(1000, a.OpenStateTime));
    }

    [Fact]
    public async Task SettingsFileBelowVersion2_KeepsTheLegacyLeadTimes_ResetsTransitionTimes_AndMovesTheOldSeedAside()
    {
        // Version 1 files use the old *Offset names, which the migration maps onto the lead time
        // properties.
        var legacy = new JObject
        {
            ["SettingsVersion"] = 1,
            ["SeedStartOffset"] = 700,
            ["AlleyMarkerStartOffset"] = 300,
            ["AlleyMarkerStopOffset"] = 250,
            ["PlotsPerPass"] = 2,
            ["Modules"] = new JArray(new JObject
            {
                ["Actuators"] = new JArray(Enumerable.Range(0, 8).Select(_ => new JObject
                {
                    ["ActuatorType"] = "Relay", ["OpenStateTime"] = 500, ["OpenTransitionTime"] = 200, ["CloseTransitionTime"] = 200,
                }))
            }),
        }.ToString();

        // Both files are written before enabling, so the enable finds and migrates them.
        await using var cone = await ConeHost.Load(beforeEnable: c =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(c.SeedFile)!);
            File.WriteAllText(c.SeedFile, legacy);
            Directory.CreateDirectory(Path.GetDirectoryName(c.SettingsFile)!);
            File.WriteAllText(c.SettingsFile, legacy);
        });
        var device = cone.Cone;

        Assert.Equal((700, 300, 250, 2), (device.ConeStartLeadTime, device.AlleyMarkerStartLeadTime, device.AlleyMarkerStopLeadTime, device.PlotsPerPass));
        // Open state times carry over, while the 200 transition times are reset to 1.
        Assert.All(device.Actuators, a => Assert.Equal((500, 1, 1), (a.OpenStateTime, a.OpenTransitionTime, a.CloseTransitionTime)));
        var saved = JObject.Parse(File.ReadAllText(cone.SettingsFile));
        Assert.Equal(2, (int)saved["SettingsVersion"]!);
        Assert.Equal(700, (int)saved["ConeStartLeadTime"]!);
        // The old key is removed once its value has moved to ConeStartLeadTime.
        Assert.Null(saved["SeedStartOffset"]);
        // The old seed is renamed aside and a version 2 seed is written in its place.
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(cone.SeedFile)!, ConeDevice.RenamedOldDefaultSettingsFileName)));
        Assert.Equal(2, (int)JObject.Parse(File.ReadAllText(cone.SeedFile))["SettingsVersion"]!);
    }

    [Fact]
    public async Task MapProvider_GivesTheActiveMapsStorage()
    {
        await using var cone = await ConeHost.Load(enable: false);
        var provider = new ConeMapProvider(cone.Host.Maps);
        // With no active map there is no storage.
        Assert.Null(provider.MapStorage);

        await cone.Host.CreateAndActivateMap("field", 2, 1);
        Assert.False(await provider.MapStorage!.HasABLines());
        // The AB line is saved through the host's storage, and the provider sees it, so both use
        // the same storage.
        await cone.Host.Maps.MapAccess.Storage.SaveABLines([new FieldABLine(new Point2D(-111.81, 41.75), new Point2D(-111.81, 41.76),
            ABLineOrientation.BottomLeftToTopLeft, 2, 1)]);
        Assert.True(await provider.MapStorage!.HasABLines());
    }
}
