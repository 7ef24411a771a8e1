// Treatment map validation, diagnostics view models, main-menu buttons, spray mode setup, harvest setup
// and services, applicator setup: through the sprayer plugin loaded by the host stand-in, on its hardware emulator.
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;
using ELBELIA.Sprayer;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Maps;
using ELBELIA.Sprayer.ViewModels;
using Embedded.Tests.Gnss;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;
using ActuatorControlsViewModel = ELBELIA.Sprayer.ViewModels.ActuatorControlsViewModel;

namespace Embedded.Tests.Sprayer;

[Collection(GnssCollection.Name)]
public sealed class SprayerScreensTests
{
    private static readonly Dictionary<string, int> FourBooms = new() { ["A"] = 1, ["B"] = 2, ["C"] = 3, ["D"] = 4 };

    private static async Task<SprayerHost> Enabled()
    {
        var s = await SprayerHost.Load();
        await s.Enable();
        return s;
    }

    private static HarvestSetupPayload Payload(SprayerHost s) => new(s.Sprayer, new NavigationData(new PlotPosition(1, 1), default));

    /// <summary>A plot whose treatments open more booms of one module than it may open at once is a conflict.</summary>
    [Fact]
    public async Task Validation_flags_a_plot_that_opens_more_booms_of_a_module_than_it_may_at_once()
    {
        await using var s = await Enabled();
        await s.Field(["A+B+C+D", "A"], FourBooms);
        s.Sprayer.SprayMode = SprayMode.Manual;
        var validator = s.Services.GetRequiredService<ITreatmentMapValidator>();

        Assert.False(await validator.Validate(PatternDirection.Opposite));
        await s.Gnss.Host.Maps.MapAccess.Storage
            .SaveIdentifierData(new IdentifierDataKey("Treatment", new PlotKey(1, 1)), "A+B");
        Assert.True(await validator.Validate(PatternDirection.Opposite));
    }

    /// <summary>The actuator controls switch a boom on and off.</summary>
    [Fact]
    public async Task Actuator_controls_turn_a_boom_on_and_off()
    {
        await using var s = await Enabled();
        var boom = s.Sprayer.GetBoom(1);
        var controls = new ActuatorControlsViewModel(s.Sprayer, s.Sprayer.Actuators, s.Services.GetRequiredService<DorneBex.Mvvm.IAsyncDispatcher>(),
            s.Services.GetRequiredService<INavigatorManager>(), s.Gnss.Host.LoggerFactory.CreateLogger<ActuatorControlsViewModel>());

        await controls.TurnOnCommand.ExecuteAsync(boom);
        await Wait.Until(() => boom.IsOn, what: "boom 1 on");
        await controls.TurnOffCommand.ExecuteAsync(boom);
        await Wait.Until(() => boom.IsOff, what: "boom 1 off");
    }

    /// <summary>The sensor page is offered once the flow sensors are on.</summary>
    [Fact]
    public async Task Diagnostics_offer_the_sensor_page_once_the_sensors_are_on()
    {
        await using var s = await Enabled();
        var diagnostics = s.Gnss.Host.GetService<IDiagnosticsProvider>(s.Plugin)!;
        Assert.Single(diagnostics.GetCustomCategoryViews());

        await s.Sprayer.SprayerFirmwareDevice.EnableDigitalSensors();
        Assert.Equal(2, diagnostics.GetCustomCategoryViews().Count);
    }

    /// <summary>The spot-spray button is on the main menu while the setting asks for it.</summary>
    [Fact]
    public async Task Main_menu_shows_the_spot_spray_button_when_the_setting_is_on()
    {
        await using var s = await Enabled();
        var menu = s.Gnss.Host.GetService<IMainMenuButtonProvider>(s.Plugin)!;
        await menu.OnLoad(null!);
        Assert.Empty(menu.Buttons);
        var changed = new TaskCompletionSource();
        menu.ButtonsChanged += (_, _) => changed.TrySetResult();

        await s.Sprayer.ShowSpotSprayButtonProperty.SetValueAsync(true);
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.IsType<SpotSprayButton>(Assert.Single(menu.Buttons));
    }

    /// <summary>The spray mode step keeps the user on it when Auto is picked without a GNSS attachment.</summary>
    [Fact]
    public async Task Spray_mode_step_refuses_auto_without_a_gnss_attachment()
    {
        await using var s = await Enabled();
        await s.Field(["A"], new Dictionary<string, int> { ["A"] = 1 });
        var setup = s.Gnss.Host.GetService<IHarvestSetup>(s.Plugin)!;
        var step = Assert.IsType<SprayModeSetup>(Assert.Single(await setup.GetHarvestSetupScreens(s.Gnss.Host.Maps.MapAccess.Storage, Payload(s),
            s.Gnss.Host.ViewFactory, null!, s.Gnss.Host.LoggerFactory)));
        var mode = (SprayModeSetupViewModel)step.ViewModel;
        await mode.InitializeTreatmentIds();

        mode.IsAutoMode = true;
        var auto = new HarvestSetupAction();
        await step.OnMoveNext(auto);
        mode.IsManualMode = true;
        var manual = new HarvestSetupAction();
        await step.OnMoveNext(manual);

        Assert.True(auto.Handled);
        Assert.False(manual.Handled);
    }

    /// <summary>A map with a saved mode but no treatment mapping yet may resume (the setup then asks for a treatment).</summary>
    [Fact]
    public async Task Harvest_resumes_on_a_map_with_a_saved_mode_but_no_treatment_mapping()
    {
        await using var s = await Enabled();
        await s.Gnss.Host.CreateAndActivateMap("field", 2, 1);
        await s.Services.GetRequiredService<ISprayerMapProvider>().SaveSprayMode(SprayMode.Manual);
        var setup = s.Gnss.Host.GetService<IHarvestSetup>(s.Plugin)!;

        var state = await setup.GetResumeState(s.Gnss.Host.Maps.MapAccess.Storage, Payload(s));
        Assert.True(state.CanResume, state.Reason);
    }

    /// <summary>Entering field apply without a treatment id picked is refused.</summary>
    [Fact]
    public async Task Harvest_setup_refuses_a_map_without_an_active_treatment()
    {
        await using var s = await Enabled();
        await s.Gnss.Host.CreateAndActivateMap("field", 2, 1);
        s.Sprayer.SprayMode = SprayMode.Manual;
        var setup = s.Gnss.Host.GetService<IHarvestSetup>(s.Plugin)!;

        await Assert.ThrowsAsync<InvalidOperationException>(() => setup.ConfigureHarvest(s.Gnss.Host.Maps.MapAccess.Storage, Payload(s), _ => { }));
    }

    /// <summary>Entering field apply with a treatment on a boom past the connected ones is refused, whatever the number of mapped booms.</summary>
    [Fact]
    public async Task Harvest_setup_refuses_a_mapping_whose_highest_boom_is_not_connected()
    {
        await using var s = await Enabled();
        await s.Field(["A", "B"], new Dictionary<string, int> { ["A"] = 1, ["B"] = s.Sprayer.ActiveBoomCount + 1 });
        s.Sprayer.SprayMode = SprayMode.Manual;
        var setup = s.Gnss.Host.GetService<IHarvestSetup>(s.Plugin)!;

        await Assert.ThrowsAsync<InvalidOperationException>(() => setup.ConfigureHarvest(s.Gnss.Host.Maps.MapAccess.Storage, Payload(s), _ => { }));
    }

    /// <summary>In Auto the plugin shows the observation popups itself, in Manual the host does; the watcher follows harvest.</summary>
    [Fact]
    public async Task Harvest_services_take_the_observation_popups_over_in_auto_mode()
    {
        await using var s = await Enabled();
        var services = s.Plugin.RegisteredServices.Where(r => r.ServiceType == typeof(IHarvestService)).Select(r => r.Service).ToList();
        var harvest = services.OfType<SprayerHarvestService>().Single();
        var watcher = services.OfType<SprayerHarvestWatcher>().Single();
        var popups = s.Gnss.Host.CombineObservations;

        s.Sprayer.SprayMode = SprayMode.Auto;
        await harvest.OnEnterHarvest(null!);
        await watcher.OnEnterHarvest(null!);
        Assert.False(popups.IsAutomaticObservationPopupEnabled);
        Assert.True(watcher.IsInHarvest);
        await harvest.OnExitHarvest();
        await watcher.OnExitHarvest();
        Assert.True(popups.IsAutomaticObservationPopupEnabled);
        s.Sprayer.SprayMode = SprayMode.Manual;
        await harvest.OnEnterHarvest(null!);

        Assert.True(popups.IsAutomaticObservationPopupEnabled);
        Assert.False(watcher.IsInHarvest);
    }

    /// <summary>Treatments auto-assigned to booms are checked as they change; a conflicting mapping is flagged on its booms.</summary>
    [Fact]
    public async Task Applicator_setup_assigns_treatments_to_booms_and_flags_a_conflict()
    {
        await using var s = await Enabled();
        await s.Field(["A+B+C+D", "A"], new Dictionary<string, int> { ["A"] = 0, ["B"] = 0, ["C"] = 0, ["D"] = 0 });
        await s.Services.GetRequiredService<ISprayerMapProvider>().SaveSprayMode(SprayMode.Manual);
        var setup = s.Services.GetRequiredService<SprayerSetupViewModel>();
        await setup.OnAppeared(new SprayerSetupMessage());

        setup.AutoAssignCommand.Execute(null);

        Assert.Equal(["A", "B", "C", "D"], setup.BoomAssignments.Where(b => b.BoomNumber is >= 1 and <= 4).Select(b => b.TreatmentName));
        await Wait.Until(() => setup.HasTreatmentConflict, what: "the conflict of four booms on one module");
        Assert.All(setup.BoomAssignments.Where(b => b.BoomNumber is >= 1 and <= 4), b => Assert.True(b.HasConflict));
    }
}
