using ELBELIA.Alta;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Spatial;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm.Notification;
using ELBELIA.Sprayer;
using ELBELIA.Sprayer.Attachment;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Settings;
using ELBELIA.Sprayer.ViewModels;
using Embedded.Tests.Gnss;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Embedded.Tests.Sprayer;

/// <summary>The sprayer plugin loaded by the host stand-in (with the GNSS attachment it needs), on its hardware emulator.</summary>
[Collection(GnssCollection.Name)]
public sealed class SprayerPluginTests
{
    /// <summary>The creator's device enables on its emulator, its services reach the host, and unloading releases them.</summary>
    [Fact]
    public async Task Load_RegistersTheHostServices_UnloadReleasesThem()
    {
        await using var s = await SprayerHost.Load();
        var plugin = s.Plugin;
        await s.Enable();

        Assert.Same(s.Sprayer, plugin.Services!.GetRequiredService<ISprayerDevice>());
        // The spray mode step, built by the container, gets the keyed sprayer device.
        Assert.NotNull(ActivatorUtilities.CreateInstance<SprayModeSetup>(plugin.Services!));
        foreach (var type in new[] { typeof(IDiagnosticsProvider), typeof(ISettingPanelProvider), typeof(IHarvestSetup), typeof(IMapButtonProvider),
                     typeof(ISpatialScreenServiceProvider), typeof(IMainMenuButtonProvider) })
            Assert.Contains(plugin.RegisteredServices, r => r.ServiceType == type && r.Service != null);
        Assert.Equal(2, plugin.RegisteredServices.Count(r => r.ServiceType == typeof(IHarvestService) && r.Service != null));

        var sprayer = s.Sprayer;
        await plugin.Unload();
        Assert.False(sprayer.IsEnabled);
        Assert.Empty(plugin.RegisteredServices);
        Assert.Null(plugin.Instance);
    }

    /// <summary>
    /// In Auto mode each plot's treatment boom (A on boom 1, B on boom 2) is switched on as the start lead point
    /// enters the plot and off as the stop lead point leaves it, while the GNSS emulator drives north over the plots;
    /// with the sensor attachment on, each sprayed plot's sensor data is saved to the map and the backup log, and
    /// the host records each completed plot's values in the map.
    /// </summary>
    [Fact]
    public async Task AutoMode_SwitchesEachPlotsTreatmentBoomAsTheEmulatorCrossesThePlots()
    {
        await using var s = await SprayerHost.Load();
        await s.Enable();
        await s.Field(new[] { "A", "B" }, new Dictionary<string, int> { ["A"] = 1, ["B"] = 2 });
        var emulator = await s.Drive(2);
        var sprayer = s.Sprayer;
        await s.StartAutoMode(new SprayerSensorAttachment(s.Gnss.Host.LoggerFactory));
        // The host's harvest screen moves the navigator on once a plot is complete.
        sprayer.PlotCompleted += (_, _) => _ = s.Gnss.Host.Navigator.MoveNext();
        using var booms = s.RecordBooms();
        emulator.Unpause();
        await Wait.Until(() => s.North() > 15, 15, "the drive over both plots");

        var switches = booms.Switches.ToArray();
        Assert.Equal(new[] { (1, true), (1, false), (2, true), (2, false) }, switches.Select(x => (x.Boom, x.On)).ToArray());
        // Where the antenna should be, metres north of the field's bottom: plot 1 runs from 0.229 to 6.325 m, plot 2 from
        // 6.782 to 12.878 m (6.096 m plots, 0.457 m alleys); a boom goes on when the start lead point (start lead time x
        // 2 m/s ahead) reaches its plot's entry plus the boom's spacing offset, and off when the stop lead point passes the
        // plot's end plus that offset. Within 0.35 m: the emulator steps 0.2 m a fix.
        double Lead(int ms) => ms / 1000.0 * 2;
        double Offset(int boom) => sprayer.GetTotalBoomSpacing(boom) / 100;
        var expected = new[]
        {
            0.229 - Lead(sprayer.StartLeadTime) + Offset(1), 6.325 - Lead(sprayer.StopLeadTime) + Offset(1),
            6.782 - Lead(sprayer.StartLeadTime) + Offset(2), 12.878 - Lead(sprayer.StopLeadTime) + Offset(2),
        };
        Assert.Equal(expected, switches.Select(x => x.North).ToArray(), (e, at) => Math.Abs(e - at) < 0.35);

        // The pressure averaged over each plot is its plot total on the map, and the backup log has its cycles and total.
        var pressure = sprayer.PressureProperty.Name;
        var log = Path.Combine(MirusPaths.Current.ApplicationDataRoot.Path, "BackupLog.txt");
        foreach (var range in new[] { 1, 2 })
        {
            await Wait.Until(() => s.Gnss.Host.Maps.MapAccess.Storage.GetPlotData(new(pressure, new PlotKey(new PlotPosition(range, 1)))).Result != null,
                what: $"plot {range}'s pressure on the map");
            Assert.Contains(File.ReadAllLines(log), l => l.Split('\t') is [_, var at, _, "T", ..] && at == $"{range}-1" && l.Contains(pressure + "="));
        }

        // The host's harvest recorded each completed plot under the traits the spray controller's handler names.
        var storage = s.Gnss.Host.Maps.MapAccess.Storage;
        var plot2 = new PlotKey(new PlotPosition(2, 1));
        Assert.Equal("B", (await storage.GetPlotData(new("ActiveTreatment_Treatment", plot2)))?.StringValue);
        Assert.InRange((await storage.GetPlotData(new("Treatment SprayTime", plot2)))?.NumericValue ?? 0, 2000, 4000);
    }

    /// <summary>
    /// The settings are saved as JSON (each boom's spacing under its boom number), exported through the settings
    /// panel and imported back: after the import and the restart it asks for, the exported values are the device's, and
    /// the GNSS settings exported with them are the GNSS plugin's again.
    /// </summary>
    [Fact]
    public async Task Settings_SavedAsJson_ExportedAndImportedThroughTheSettingsPanel()
    {
        await using var s = await SprayerHost.Load();
        await s.Enable();
        var sprayer = s.Sprayer;
        sprayer.StartLeadTimeProperty.SetValue(300);
        await sprayer.SaveSettings();
        var saved = SprayerDeviceSettings.Deserialize(sprayer.GetSettingsPath())!;
        Assert.Equal(300, saved.StartLeadTime);
        Assert.Equal(sprayer.GetBoom(3).BoomSpacing, saved.FindBoomSpacing(3));

        var panel = (SprayerSettingsProvider)s.Gnss.Host.GetService<ISettingPanelProvider>(s.Plugin)!;
        s.Gnss.Host.FilePicker.NextPath = Path.Combine(s.Gnss.Host.RootDirectory, "exported.json");
        s.Gnss.Attachment.Manager.LengthOffset = 1.25;
        await panel.ExportSettingsCommand.ExecuteAsync(null);
        s.Gnss.Attachment.Manager.LengthOffset = -3;
        sprayer.StartLeadTimeProperty.SetValue(500);
        await sprayer.SaveSettings();
        NotificationCenter.Answer = n => n.Actions.FirstOrDefault(a => a.Text == "Yes");
        try
        {
            await panel.ImportSettingsCommand.ExecuteAsync(null);
        }
        finally
        {
            NotificationCenter.Answer = null;
        }

        Assert.True(sprayer.IsEnabled);
        Assert.Equal(300, sprayer.StartLeadTime);
        Assert.Equal(300, SprayerDeviceSettings.Deserialize(sprayer.GetSettingsPath())!.StartLeadTime);
        Assert.Equal(1.25, s.Gnss.Attachment.Manager.LengthOffset);
    }

    /// <summary>A save that fails (no modules connected to read the settings from) leaves the settings file in place.</summary>
    [Fact]
    public async Task FailingSave_KeepsTheSettingsFile()
    {
        await using var s = await SprayerHost.Load();
        var sprayer = s.Sprayer;
        var file = (string)sprayer.GetSettingsPath();
        var before = File.ReadAllText(file);

        sprayer.ConnectedModulesProperty.SetValue(3);
        await Assert.ThrowsAnyAsync<Exception>(() => sprayer.SaveSettings());

        Assert.Equal(before, File.ReadAllText(file));
    }

    /// <summary>Prime and flush (the sprayer's diagnostics buttons) run each boom for the prime or flush duration, one at a time.</summary>
    [Theory]
    [InlineData("Prime")]
    [InlineData("Flush")]
    public async Task PrimeAndFlush_RunEachBoomInTurn(string button)
    {
        await using var s = await SprayerHost.Load();
        await s.Enable();
        var sprayer = s.Sprayer;
        sprayer.PrimeDurationProperty.SetValue(100);
        sprayer.FlushDurationProperty.SetValue(100);
        var diagnostics = s.Gnss.Host.GetService<IDiagnosticsProvider>(s.Plugin)!;
        var click = diagnostics.GetDiagnosticsButtons().Single(b => b.DisplayName == button);
        using var booms = s.RecordBooms();
        NotificationCenter.Answer = n => n.Actions.FirstOrDefault(a => a.Text == "Proceed");
        try
        {
            await ((IAsyncRelayCommand)click.Command).ExecuteAsync(null);
        }
        finally
        {
            NotificationCenter.Answer = null;
        }

        await Task.Delay(50);
        Assert.Equal(sprayer.Booms.SelectMany(b => new[] { (b.BoomNumber, true), (b.BoomNumber, false) }),
            booms.Switches.Select(x => (x.Boom, x.On)));
    }

    /// <summary>The spot-spray menu button opens the spot-spray screen, whose controls switch a boom on and off by hand.</summary>
    [Fact]
    public async Task SpotSpray_ButtonOpensTheScreen_ItsControlsSwitchABoom()
    {
        await using var s = await SprayerHost.Load();
        await s.Enable();
        var button = ActivatorUtilities.CreateInstance<SpotSprayButton>(s.Services);
        await ((IAsyncRelayCommand)button.Command).ExecuteAsync(null);
        var screen = s.Gnss.Host.Screens.ShownScreens.OfType<SpotSprayLightboxMessage>().Single().ViewModel!;
        var boom = s.Sprayer.GetBoom(2);

        await screen.ActuatorControlsViewModel.TurnOnCommand.ExecuteAsync(boom);
        await Wait.Until(() => boom.IsOn, what: "boom 2 on");
        await screen.ActuatorControlsViewModel.TurnOffCommand.ExecuteAsync(boom);
        await Wait.Until(() => boom.IsOff, what: "boom 2 off");
    }

    /// <summary>
    /// Manual mode: a remote enter from the cab asks the host for a cycle, which starts the navigator's plot with its
    /// treatment's boom on; the next completes it.
    /// </summary>
    [Fact]
    public async Task ManualMode_CyclesSwitchTheNavigatorPlotsTreatmentBoomOnAndOff()
    {
        await using var s = await SprayerHost.Load();
        await s.Enable();
        await s.Field(new[] { "A", "B" }, new Dictionary<string, int> { ["A"] = 1, ["B"] = 2 });
        var sprayer = s.Sprayer;
        sprayer.SprayMode = SprayMode.Manual;
        sprayer.CollectionMode = CollectionMode.Test;
        s.Gnss.Host.Navigator.Reset();
        await sprayer.StartCollection();
        var boom = sprayer.GetBoom(1);
        var remoteEnter = new CanDataReceivedEventArgs(new CanData((byte)WellKnownCommand.RemoteEnterButtonPress, 0, WellKnownAddress.CabMaster, 0, []));

        sprayer.SprayController.WhenRawCanDataReceived(this, remoteEnter);
        await Wait.Until(() => boom.IsOn, what: "boom 1 on");
        Assert.True(sprayer.IsCycling);
        Assert.False(sprayer.GetBoom(2).IsOn || sprayer.GetBoom(2).IsOnPending);
        sprayer.SprayController.WhenRawCanDataReceived(this, remoteEnter);
        await Wait.Until(() => boom.IsOff, what: "boom 1 off");
        Assert.False(sprayer.IsCycling);
    }

    /// <summary>Pause: while paused no plot is started; resumed inside plot 1, spraying waits for plot 2.</summary>
    [Fact]
    public async Task AutoMode_PausedPlotIsNotSprayed_ResumedSprayingWaitsForTheNextPlot()
    {
        await using var s = await SprayerHost.Load();
        await s.Enable();
        await s.Field(new[] { "A", "B" }, new Dictionary<string, int> { ["A"] = 1, ["B"] = 2 });
        var emulator = await s.Drive(2);
        var sprayer = s.Sprayer;
        await s.StartAutoMode();
        sprayer.SprayController.PauseSpray();
        using var booms = s.RecordBooms();
        emulator.Unpause();
        await Wait.Until(() => s.North() > 2, 10, "the drive into plot 1");
        sprayer.SprayController.ResumeSpray();
        await Wait.Until(() => s.North() > 13, 15, "the drive over plot 2");

        Assert.Equal(new[] { (2, true), (2, false) }, booms.Switches.Select(x => (x.Boom, x.On)).ToArray());
    }

    /// <summary>Stop on time: with stop on time set, a boom is switched off its open-state time after it went on, inside the plot.</summary>
    [Fact]
    public async Task AutoMode_StopOnTime_SwitchesTheBoomOffAfterItsOpenStateTime()
    {
        await using var s = await SprayerHost.Load();
        await s.Enable();
        await s.Field(new[] { "A", "B" }, new Dictionary<string, int> { ["A"] = 1, ["B"] = 2 });
        var emulator = await s.Drive(2);
        var sprayer = s.Sprayer;
        sprayer.StopOnTimeProperty.SetValue(true);
        await s.StartAutoMode();
        using var booms = s.RecordBooms();
        emulator.Unpause();
        await Wait.Until(() => s.North() > 5, 10, "the drive over most of plot 1");

        var switches = booms.Switches.ToArray();
        Assert.Equal(new[] { (1, true), (1, false) }, switches.Select(x => (x.Boom, x.On)).ToArray());
        // Off one open-state time (at 2 m/s, 2 m a second) after on: well before the plot's end at 6.325 m.
        var openMetres = sprayer.GetBoom(1).OpenStateTime / 1000.0 * 2;
        Assert.InRange(switches[1].North - switches[0].North, openMetres - 0.35, openMetres + 0.35);
    }

    /// <summary>
    /// Abort next plot: entering the next plot while the current one still sprays, a boom that would exceed the
    /// module's simultaneous actuations aborts that next plot only: the current plot is finished, spraying pauses.
    /// </summary>
    [Fact]
    public async Task AutoMode_TooManyActuationsInTheOverlap_AbortsTheNextPlot()
    {
        await using var s = await SprayerHost.Load();
        await s.Enable();
        // Plot 1 sprays booms 1-3 of module 1; plot 2 needs boom 4 of the same module (it may open 3 at once).
        await s.Field(new[] { "A+B+C", "D" }, new Dictionary<string, int> { ["A"] = 1, ["B"] = 2, ["C"] = 3, ["D"] = 4 });
        var emulator = await s.Drive(2);
        var sprayer = s.Sprayer;
        // A long start lead and a short stop lead: plot 2 is entered 1.5 m before plot 1's booms stop.
        sprayer.StartLeadTimeProperty.SetValue(1000);
        sprayer.StopLeadTimeProperty.SetValue(10);
        var aborted = 0;
        sprayer.SprayController.NextPlotAborted += (_, _) => aborted++;
        await s.StartAutoMode();
        using var booms = s.RecordBooms();
        emulator.Unpause();
        await Wait.Until(() => s.North() > 13, 15, "the drive over both plots");

        Assert.Equal(1, aborted);
        var switches = booms.Switches.Select(x => (x.Boom, x.On)).ToArray();
        Assert.DoesNotContain((4, true), switches);
        Assert.Equal(new[] { 1, 2, 3 }, switches.Where(x => !x.On).Select(x => x.Boom).Order());
    }
}
