using Xunit;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm.Notification;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Devices;
using ELBELIA.Devices.HSeriesGG.Calibration;
using ELBELIA.Devices.Plugin.H2.Generic.Attachment;
using ELBELIA.Devices.Plugin.H2.Generic.ViewModels;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using Embedded.Tests.Gnss;

namespace Embedded.Tests.H2;

[Collection(GnssCollection.Name)]
public class SettingsDiagnosticsHarvestTests
{
    [Fact]
    public async Task SettingsPanelOffersCalibrationByGaugeTypeFirmwareAndAConfirmedFactoryReset()
    {
        await using var h2 = await H2PluginHost.Load();
        await h2.EnableAttachAndCollect();
        ReservedApplicationSettings.SetDeveloperModeEnabled(h2.Host.ApplicationSettings, true);
        var plugin = h2.Host.FindPlugin<H2GenericAttachmentDeviceCreator>()!;
        var items = h2.Host.GetService<ISettingPanelProvider>(plugin)!.PanelItems;

        var calibration = items.OfType<CalibrationSetupGroup>().Single();
        // The generic attachment type offers no calibrator.
        Assert.Empty(calibration.Calibrators);
        h2.AttachmentGauge.GrainGageType = GrainGageType.GenII;
        await h2.Attachment.VcgCommands.SystemSettings.Read(SystemSettings.GrainGageType);
        Assert.IsType<GatewaySlopeAndMotionCalibrator>(Assert.Single(calibration.Calibrators));

        var firmware = items.OfType<FirmwareListItem>().Single();
        await firmware.OnSelected();
        Assert.All(firmware.Children, c => Assert.EndsWith("7.10.0", c.DisplayName));

        var reset = items.OfType<FactoryResetPanelItem>().Single();
        Assert.True(reset.IsVisible);
        h2.AnswerWith = ELBELIA.Alta.Properties.Resource.Cancel_Button_Text;
        // Cancelled, the confirmation must stop the reset from reaching the gauge.
        await reset.QueryFactoryResetCommand.ExecuteAsync(null);
        Assert.DoesNotContain(Rpdo1Command.Commands.FactoryReset, h2.AttachmentGauge.ReceivedCommands);

        h2.AnswerWith = ELBELIA.Alta.Properties.Resource.FactoryReset;
        await reset.QueryFactoryResetCommand.ExecuteAsync(null);
        Assert.Contains(Rpdo1Command.Commands.FactoryReset, h2.AttachmentGauge.ReceivedCommands);
        // The reset brings the evacuation delay from 100 down to 40 and disables the attachment.
        Assert.Equal(40, h2.AttachmentGauge.GetSdo(H2Sdo.EvacuationDelay));
        Assert.False(h2.Attachment.IsEnabled);
        // Detached as the host would drop a disabled attachment: a collection change would reach its (async void)
        // handler, and its failing StopCollection would escape it.
        await h2.Collector.DetachDevice(h2.Attachment);
    }

    [Fact]
    public async Task DiagnosticsTareTheGatewayAndItsAttachmentAndStreamDebugText()
    {
        await using var h2 = await H2PluginHost.Load();
        await h2.EnableAttachAndCollect();
        var plugin = h2.Host.FindPlugin<H2GenericAttachmentDeviceCreator>()!;
        var diagnostics = h2.Host.GetService<IDiagnosticsProvider>(plugin)!;

        var tare = Assert.Single(diagnostics.GetDiagnosticsButtons());
        // The single diagnostics button tares both the collector's gauge and the attachment's.
        await ((IAsyncRelayCommand)tare.Command).ExecuteAsync(null);
        await Wait.Until(() => h2.CollectorGauge.TareCount == 1 && h2.AttachmentGauge.TareCount == 1, what: "both tares");
        var actuators = Assert.IsType<ActuatorDiagnosticsViewProvider>(Assert.Single(diagnostics.GetCustomCategoryViews()));
        Assert.Equal(9, actuators.SortOrder);

        var kernel = h2.Collector.Commands.Get<DiagnosticKernelCommand>();
        kernel.DebugStreamingEnable.SetValue(true);
        // The value is set, then stored to the gauge, before the view model starts reading the
        // stream.
        await kernel.DebugStreamingEnable.StorePropertyValue();
        using var debug = new DebugStreamingDiagnosticViewModel(h2.Collector.Commands.H2Diagnostics);
        h2.CollectorGauge.SetCycleWeights(4.25);
        await h2.Collector.ManualCycle();
        // The weight appears with three decimals, so 4.25 shows as 4.250.
        await Wait.Until(() => debug.DebugText.Contains("weight 4.250"), what: "the debug stream");
    }

    [Fact]
    public async Task CycleButtonIsHeldWhileTheAttachmentIsProcessing()
    {
        await using var h2 = await H2PluginHost.Load();
        await h2.EnableAttachAndCollect();
        var plugin = h2.Host.FindPlugin<H2GenericAttachmentDeviceCreator>()!;
        var harvest = h2.Host.GetService<IHarvestService>(plugin)!;
        // Harvest is entered through the attachment's service, which holds the cycle button while
        // the attachment is processing.
        await harvest.OnEnterHarvest(new HarvestConfiguration(h2.Collector, null));
        var clicks = 0;
        h2.Host.CycleButton.OnCycleButtonClicked += (_, _) => Interlocked.Increment(ref clicks);
        // A 400 ms cycle leaves time for the click to land while the attachment is processing.
        h2.AttachmentGauge.CycleDuration = TimeSpan.FromMilliseconds(400);

        await h2.Attachment.HandleEnterPress();
        await Wait.Until(() => h2.Attachment.IsProcessing, what: "processing");
        await h2.Host.CycleButton.ClickButtonCommand.ExecuteAsync(null);
        // The click is dropped, not queued: no click event fires, and a notification says so.
        Assert.Equal(0, clicks);
        Assert.Contains(h2.Notifications, n => n.Title == "Cycle request ignored");

        await Wait.Until(() => !h2.Attachment.IsProcessing, what: "the cycle");
        await h2.Host.CycleButton.ClickButtonCommand.ExecuteAsync(null);
        // Once processing ends, the next click goes through.
        Assert.Equal(1, clicks);
        await harvest.OnExitHarvest();
    }
}
