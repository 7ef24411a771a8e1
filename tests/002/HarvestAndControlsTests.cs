// The harvest setup's refusals and the observation popups the harvest service queues for each plot; the
// diagnostics actuator controls turning the gates on and off.
using System.Collections.Concurrent;
using DorneBex.Mvvm;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Cone.Properties;
using ActuatorControlsViewModel = ELBELIA.Cone.ViewModels.ActuatorControlsViewModel;
using ELBELIA.Devices;
using Embedded.Tests.Gnss;
using GARRINIX;
using GARRINIX.Geometry;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Embedded.Tests.Cone;

/// <summary>
/// Shares the GNSS collection with ConePluginTests, so these tests never overlap with those.
/// </summary>
[Collection(GnssCollection.Name)]
public sealed class HarvestAndControlsTests
{
    [Fact]
    public async Task HarvestSetup_RefusesWithoutGnssAttachment_AndWithoutAnAbLine()
    {
        // The cone is not enabled, so no GNSS attachment is attached yet and the first refusal can
        // be seen.
        await using var cone = await ConeHost.Load(enable: false);
        var host = cone.Host;
        var setup = host.GetService<IHarvestSetup>(cone.Plugin)!;
        await host.CreateAndActivateMap("field", 2, 1);
        var storage = host.Maps.MapAccess.Storage;
        var payload = new HarvestSetupPayload(cone.Cone, new NavigationData(new PlotPosition(1, 1), default));

        // Without an attachment, resuming is refused as well as configuring.
        Assert.False((await setup.GetResumeState(storage, payload)).CanResume);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => setup.ConfigureHarvest(storage, payload, null!));
        Assert.Equal(Resources.Cannot_enter_Cone_Planter_mode_when_a_GNSS_Attachment_is_not_enable, refused.Message);

        // With the attachment in place, the missing AB line becomes the next refusal.
        await cone.Cone.AttachDevice(cone.Gnss.Attachment);
        Assert.True((await setup.GetResumeState(storage, payload)).CanResume);
        refused = await Assert.ThrowsAsync<InvalidOperationException>(() => setup.ConfigureHarvest(storage, payload, null!));
        Assert.Contains("AB Line", refused.Message);
        await storage.SaveABLines([new FieldABLine(new Point2D(-111.81, 41.75), new Point2D(-111.81, 41.76), ABLineOrientation.BottomLeftToTopLeft, 2, 1)]);
        // With both an attachment and an AB line, the setup goes through.
        await setup.ConfigureHarvest(storage, payload, null!);
    }

    [Fact]
    public async Task HarvestService_ShowsEachPlotsPostHarvestPopupAfterItsPreHarvestPopupIsClosed()
    {
        await using var cone = await ConeHost.Load();
        var host = cone.Host;
        await host.CreateAndActivateMap("field", 2, 1);
        var button = host.CombineObservations.CombineObservationButton!;
        button.PreHarvestTraits.Add(new Trait("Stand", DataType.Integer));
        button.PostHarvestTraits.Add(new Trait("Vigor", DataType.Integer));
        var shown = new ConcurrentQueue<CombineObservationMessage>();
        host.Screens.ScreenShown += (_, message) =>
        {
            if (message is CombineObservationMessage observation)
                shown.Enqueue(observation);
        };
        var service = host.GetService<IHarvestService>(cone.Plugin)!;
        await service.OnEnterHarvest(new HarvestConfiguration(cone.Cone, null));
        // During harvest the service takes over the observation popups; the automatic popup
        // returns on exit.
        Assert.False(host.CombineObservations.IsAutomaticObservationPopupEnabled);
        cone.Cone.CollectionMode = CollectionMode.Target;
        await cone.Cone.StartCollection();

        // The first cycle shows the plot's pre-harvest popup; the second completes the plot.
        await cone.Cone.ManualCycle();
        await Wait.Until(() => shown.Count == 1, what: "the pre-harvest popup");
        await cone.Cone.ManualCycle();
        await Wait.Until(() => !cone.Cone.IsCycling, what: "the plot completed");
        // Gives a post-harvest popup that came too early time to appear before only one popup is
        // asserted.
        await Task.Delay(200);
        Assert.Single(shown);
        var pre = shown.Single();
        // Closing the pre-harvest popup releases the post-harvest one.
        await host.Screens.HideScreen(pre);
        await Wait.Until(() => shown.Count == 2, what: "the post-harvest popup");
        var post = shown.Last();

        Assert.Equal((TraitCollectionTime.PreHarvest, TraitCollectionTime.PostHarvest), (pre.ViewModel!.CollectionTime, post.ViewModel!.CollectionTime));
        Assert.Equal(new PlotPosition(1, 1), Assert.Single(post.ViewModel.Plots));
        // Both popups refer to the same plot object, not to copies.
        Assert.Same(pre.ViewModel.Plots[0], post.ViewModel.Plots[0]);
        await service.OnExitHarvest();
        Assert.True(host.CombineObservations.IsAutomaticObservationPopupEnabled);
    }

    [Fact]
    public async Task ActuatorControls_TurnTheGatesOnAndOff_NotWhileANavigatorRunsWithoutDiagnostics()
    {
        await using var cone = await ConeHost.Load();
        var host = cone.Host;
        var device = cone.Cone;
        // As ConeActuatorDiagnosticsViewProvider builds it for its view.
        using var controls = new ActuatorControlsViewModel(device, device.Actuators, host.Services.GetRequiredService<IAsyncDispatcher>(),
            host.NavigatorManager, host.LoggerFactory.CreateLogger<ActuatorControlsViewModel>());
        var alley = device.AlleyActuator;

        await controls.TurnOnCommand.ExecuteAsync(alley);
        // The gate state follows the emulator asynchronously, so the test waits for it.
        await Wait.Until(() => alley.IsOn, what: "the alley gate on");
        await controls.TurnOffCommand.ExecuteAsync(alley);
        await Wait.Until(() => alley.IsOff, what: "the alley gate off");

        // With a navigator active, manual gate control is refused until diagnostics are enabled.
        host.NavigatorManager.ActiveNavigator = host.Navigator;
        Assert.False(controls.TurnOnCommand.CanExecute(alley));
        await device.EnableDiagnostics();
        Assert.True(controls.TurnOnCommand.CanExecute(alley));
    }
}
