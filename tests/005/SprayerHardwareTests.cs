// The sprayer's hardware side: the firmware device on its hardware emulator (the VCG framework stand-ins and the CAN
// port between them), composed as SprayerPluginCreator composes them.
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using ELBELIA.Alta.Hosting;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.Emulator;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Device.Actuators;
using ELBELIA.Sprayer.Device.Emulator;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Embedded.Tests.Sprayer;

public sealed class SprayerHardwareTests
{
    /// <summary>
    /// S2: with 1 to 3 emulated modules the device finds them, their 8 actuators each connect, and the settings synced to
    /// the modules are read back from them.
    /// </summary>
    [Theory]
    [InlineData(1)]
    [InlineData(3)]
    public async Task Enable_FindsTheEmulatedModulesAndActuators_SyncedSettingsReadBack(int modules)
    {
        await using var hardware = new SprayerHardware();
        var device = await hardware.Enable(modules);

        Assert.Equal(Enumerable.Range(1, modules), device.ActuatorModules.Select(m => m.ModuleNumber));
        Assert.True(await Until(() => device.AllActuatorsConnected));
        Assert.Equal(modules * 8, device.Actuators.Count);

        var last = device.Actuators[^1];
        last.OpenTransitionTimeProperty.SetValue(150);
        await device.SyncSettings();
        last.OpenTransitionTimeProperty.SetValue(0);
        await hardware.Services.GetRequiredService<ISprayerActuatorHost>().QueryMutableActuatorSettings();

        Assert.Equal(150, last.OpenTransitionTimeProperty.Value);
        Assert.Equal(ActuatorType.Latching, last.ActuatorTypeProperty.Value);
        Assert.Equal(modules * 8, last.BoomNumber);
    }

    /// <summary>
    /// S4: with the sensors on, the pressure comes from the emulated 577.54 Hz, and a boom's application rate from the
    /// flow the emulator reports while the boom is on (none while it is off), which the monitors judge.
    /// </summary>
    [Fact]
    public async Task DigitalSensors_PressureAndApplicationRateMonitorsFollowTheEmulatedFrequencies()
    {
        await using var hardware = new SprayerHardware();
        var device = await hardware.Enable(1);
        Assert.True(await Until(() => device.AllActuatorsConnected));
        await device.SyncSettings();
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

    private static async Task<bool> Until(Func<bool> condition) =>
        await ELBELIA.Devices.Actuators.AsyncSpinWait.SpinUntil(condition, TimeSpan.FromSeconds(5));

    /// <summary>The firmware device with its hosts and emulator, registered as the sprayer plugin registers them.</summary>
    private sealed class SprayerHardware : IAsyncDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "sprayer-hw-" + Guid.NewGuid().ToString("N"));

        public SprayerHardware()
        {
            var services = new ServiceCollection();
            services.AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);
            services.AddSingleton(typeof(ILogger<>), typeof(Logger<>));
            services.AddSingleton<ITimerProvider, TimerProvider>();
            services.AddSingleton<INamedSerialPortProvider, NamedSerialPortProvider>();
            services.AddTransient(typeof(Lazy<>), typeof(LazyService<>));
            services.AddSingleton<SprayerFirmwareDevice>();
            services.AddSingleton<ISprayerFirmwareDevice>(c => c.GetRequiredService<SprayerFirmwareDevice>());
            services.AddSingleton<IVCGFirmwareDevice>(c => c.GetRequiredService<SprayerFirmwareDevice>());
            services.AddSingleton<ISprayerActuatorHost, SprayerActuatorHost>();
            services.AddSingleton<ISprayerActuatorModuleProvider, SprayerActuatorModuleProvider>();
            services.AddTransient<IVCGCommandRegistry>(_ => new VCGCommandRegistry());
            services.AddSingleton<ISprayerHardwareEmulatorProvider>(c =>
                new SprayerHardwareEmulatorProvider(_root, c.GetRequiredService<ITimerProvider>(), c.GetRequiredService<ILoggerFactory>()));
            services.AddSingleton<IEmulatorProvider<Emulator>>(c => c.GetRequiredService<ISprayerHardwareEmulatorProvider>());
            services.AddSingleton<IFirmwareInstaller>(c => new VCGFirmwareInstaller(c.GetRequiredService<ISprayerFirmwareDevice>(),
                c.GetRequiredService<INamedSerialPortProvider>(), SprayerFirmwareDevice.FirmwareVersionRequirement,
                c.GetRequiredService<ILoggerFactory>()));
            services.AddSingleton<ICanPortProvider>(c => new CanPortProvider(c.GetRequiredService<ISprayerFirmwareDevice>(),
                c.GetRequiredService<IEmulatorProvider<Emulator>>(), c.GetRequiredService<INamedSerialPortProvider>(),
                c.GetRequiredService<ILoggerFactory>()));
            services.AddSingleton<ICommandProcessorProvider>(c => new CommandProcessorProvider(c.GetRequiredService<ISprayerFirmwareDevice>(),
                c.GetRequiredService<ITimerProvider>(), c.GetRequiredService<ILoggerFactory>()));
            services.AddSingleton<ICommandProcessorHost>(c => new CommandProcessorHost(c.GetRequiredService<ICommandProcessorProvider>(),
                c.GetRequiredService<ICanPortProvider>(), c.GetRequiredService<ISprayerFirmwareDevice>(),
                c.GetRequiredService<ILogger<CommandProcessorHost>>()));
            services.AddSingleton<ICanPortHost>(c => c.GetRequiredService<ICommandProcessorHost>());
            services.AddSingleton<IActuatorModuleHost<ISprayerActuatorModule>>(c => new ActuatorModuleHost<ISprayerActuatorModule>(
                c.GetRequiredService<ICommandProcessorHost>(), c.GetRequiredService<ILogger<ActuatorModuleHost<ISprayerActuatorModule>>>(),
                c.GetRequiredService<IFirmwareInstaller>(), c.GetRequiredService<ISprayerActuatorModuleProvider>(), 3));
            services.AddTransient<HostHeartbeatCommand>();
            Services = services.BuildServiceProvider();
        }

        public ServiceProvider Services { get; }

        public async Task<SprayerFirmwareDevice> Enable(int modules)
        {
            var device = Services.GetRequiredService<SprayerFirmwareDevice>();
            device.EnableEmulator = true;
            await device.SetExpectedActuatorModuleCount(modules);
            Assert.True(await device.Enable());
            return device;
        }

        public async ValueTask DisposeAsync()
        {
            await Services.GetRequiredService<SprayerFirmwareDevice>().DisposeAsync();
            await Services.DisposeAsync();
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }
    }
}
