// The sprayer's hardware side: the firmware device on its hardware emulator (the VCG framework stand-ins and the CAN
// port between them), in the sprayer plugin loaded by the host stand-in.
using ELBELIA.Devices;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Sprayer.Attachment;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Device.Actuators;
using ELBELIA.Sprayer.Settings;
using Embedded.Tests.Gnss;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Embedded.Tests.Sprayer;

[Collection(GnssCollection.Name)]
public sealed class SprayerHardwareTests
{
    /// <summary>
    /// With 1 to 3 modules connected (the settings imported, then the sprayer enabled on its emulator) the firmware device
    /// finds them, their 8 actuators each connect and number as booms, and the actuator settings are on the modules, also
    /// when saved while enabled.
    /// </summary>
    [Theory]
    [InlineData(1)]
    [InlineData(3)]
    public async Task Enable_FindsTheConnectedModulesAndTheirActuators_SyncsTheSettingsToThem(int modules)
    {
        await using var s = await SprayerHost.Load();
        var settings = SprayerDeviceSettings.Defaults;
        settings.ConnectedModules = modules;
        await s.Sprayer.SaveAllSettingsAsync(settings);
        await s.Enable();
        var device = s.Services.GetRequiredService<ISprayerFirmwareDevice>();

        Assert.Equal(Enumerable.Range(1, modules), device.ActuatorModules.Select(m => m.ModuleNumber));
        Assert.True(device.AllActuatorsConnected);
        Assert.Equal(modules * 8, device.Actuators.Count);
        var last = device.Actuators[^1];
        Assert.Equal(modules * 8, last.BoomNumber);
        var actuators = s.Services.GetRequiredService<ISprayerActuatorHost>();
        // What the module holds is read back over the value changed on this side only.
        last.OpenTransitionTimeProperty.SetValue(500);
        await actuators.QueryMutableActuatorSettings();
        Assert.Equal(SprayerActuatorSettings.Defaults.OpenTransitionTime, last.OpenTransitionTimeProperty.Value);
        Assert.Equal(ActuatorType.Latching, last.ActuatorTypeProperty.Value);
        // Saved while enabled, the setting reaches the modules with the sprayer's.
        last.OpenTransitionTimeProperty.SetValue(500);
        await s.Sprayer.SaveSettings();
        await actuators.QueryMutableActuatorSettings();
        Assert.Equal(500, last.OpenTransitionTimeProperty.Value);
    }

    /// <summary>Applying a function renames only the generated output names; a name the user gave is kept.</summary>
    [Fact]
    public void Generated_output_names_are_told_from_the_users_own()
    {
        Assert.All(["Air", "Air (3)", "Wash (11)", "Boom 12"], name => Assert.True(SprayerActuator.IsDefaultName(name), name));
        Assert.All(["Boom 3 left", "Hot air 2"], name => Assert.False(SprayerActuator.IsDefaultName(name), name));
    }

    /// <summary>The sensor attachment needs modules of PCB revision 4 with BOM revision 3 or later: a newer module takes it, an older one refuses it.</summary>
    [Fact]
    public async Task Sensor_attachment_takes_newer_modules_and_refuses_older_ones()
    {
        await using var s = await SprayerHost.Load();
        await s.Enable();
        var module = s.Services.GetRequiredService<ISprayerFirmwareDevice>().ActuatorModules[0];

        module.ModuleInfo.BOMRevision.SetValue(4);
        await s.Sprayer.AttachDevice(new SprayerSensorAttachment(s.Gnss.Host.LoggerFactory));
        module.ModuleInfo.BOMRevision.SetValue(2);
        await Assert.ThrowsAsync<DeviceEnableException>(() => s.Sprayer.AttachDevice(new SprayerSensorAttachment(s.Gnss.Host.LoggerFactory)));
    }

    /// <summary>
    /// With the sensors on, the pressure comes from the emulated 577.54 Hz, and a boom's application rate from the
    /// flow the emulator reports while the boom is on (none while it is off), which the monitors judge.
    /// </summary>
    [Fact]
    public async Task DigitalSensors_PressureAndApplicationRateMonitorsFollowTheEmulatedFrequencies()
    {
        await using var s = await SprayerHost.Load();
        await s.Enable();
        var device = s.Services.GetRequiredService<ISprayerFirmwareDevice>();
        var module = device.ActuatorModules[0];
        module.PressureMaximumThresholdProperty.SetValue(1000d);
        module.ApplicationRateMaximumThresholdProperties[0].SetValue(1000d);
        // 1.5 m wide plots at 4 km/h: 300 Hz (3.83 L/min) is about 383 L/ha.
        module.BoomSensorDataList[0].ConfigureFlowRateToApplicationRateConversion(1.5, 4 / 3.6);

        await device.EnableDigitalSensors();

        Assert.True(await Until(() => Math.Abs(module.PressureProperty.Value - (577.54 / 0.9505194 - 193.915125)) < 0.01));
        Assert.True(await Until(() => device.PressureMonitor.MonitorStatus == MonitoredSensorStatus.InRange));
        var boom = device.Actuators.OfType<ApplicationRateMonitoringDecorator>().Single(a => a.BoomNumber == 1);

        await boom.TurnOnAsyncAndWaitForTransition();
        Assert.True(await Until(() => boom.ApplicationRateMonitor.MonitorStatus == MonitoredSensorStatus.InRange));
        Assert.Equal(300 / 4700d * 60, (double)boom.FlowRate.Value!, 3);

        await boom.TurnOffAsyncAndWaitForTransition();
        Assert.True(await Until(() => boom.ApplicationRateMonitor.MonitorStatus == MonitoredSensorStatus.Off));
    }

    private static Task<bool> Until(Func<bool> condition) => AsyncSpinWait.SpinUntil(condition, TimeSpan.FromSeconds(5));
}
