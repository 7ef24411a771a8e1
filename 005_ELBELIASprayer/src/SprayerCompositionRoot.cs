/*
 * Registers the sprayer plugin's services in the dependency-injection container: device
 * infrastructure, the sprayer and its firmware device, and the map, settings, harvest and
 * view-model services. Services meant to be shared are added once as a concrete singleton and then
 * exposed under each interface by a factory that resolves that concrete type, so each interface
 * hands out the same instance. Transient registrations give a new object on each resolve. The
 * WPF-bound button is added only on Windows, and SprayerDeviceComposition.Compose runs last.
 */
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Device.Actuators;
using ELBELIA.Sprayer.Device.Sensors;
using ELBELIA.Sprayer.Maps;
using ELBELIA.Sprayer.Settings;
using ELBELIA.Sprayer.ViewModels;

using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.Sprayer;

public static class SprayerCompositionRoot
{
    public static void Compose(IServiceCollection serviceCollection)
    {
        // Device infrastructure
        serviceCollection.AddSingleton<ISprayerActuatorHost, SprayerActuatorHost>();
        serviceCollection.AddSingleton<ISprayerActuatorModuleProvider, SprayerActuatorModuleProvider>();
        serviceCollection.AddSingleton<ISensorDataManagerProvider, SensorDataManagerProvider>();
        serviceCollection.AddSingleton<SprayController>();
        // Forwarding through GetRequiredService<SprayController> makes ISprayController and
        // SprayController resolve to one object; registering the interface with its own
        // implementation type would create a second singleton.
        serviceCollection.AddSingleton<ISprayController>(s => s.GetRequiredService<SprayController>());
        serviceCollection.AddTransient<SprayControllerCanPortHandler>();
        // Device
        serviceCollection.AddSingleton<SprayerDevice>();
        // IEnableable, ISprayerDevice and SprayerDevice all yield the one SprayerDevice, so state
        // changed through one interface is seen through the others.
        serviceCollection.AddSingleton<IEnableable>(s => s.GetRequiredService<SprayerDevice>());
        serviceCollection.AddSingleton<ISprayerDevice>(s => s.GetRequiredService<SprayerDevice>());
        serviceCollection.AddSingleton<SprayerFirmwareDevice>();
        serviceCollection.AddSingleton<ISprayerFirmwareDevice>(s => s.GetRequiredService<SprayerFirmwareDevice>());

        // Virtual Circuits
        serviceCollection.AddSingleton<IVCGFirmwareDevice>(s => s.GetRequiredService<SprayerFirmwareDevice>());

        serviceCollection.AddTransient<MainMenuButtonInvalidator>();
        serviceCollection.AddTransient<ISprayerMapProvider, SprayerMapProvider>();
        serviceCollection.AddTransient<SprayerMapServices>();
        serviceCollection.AddTransient<ITreatmentMapValidator, TreatmentMapValidator>();
        serviceCollection.AddTransient<SprayerSettingsProvider>();
        serviceCollection.AddTransient<SprayerDiagnosticsProvider>();
        serviceCollection.AddSingleton<SprayerHarvestService>();
        // Same forwarding pattern: SprayerHarvestService and IHarvestService share one instance.
        serviceCollection.AddSingleton<IHarvestService>(s => s.GetRequiredService<SprayerHarvestService>());
        serviceCollection.AddTransient<SprayerHarvestSetup>();
        
        serviceCollection.AddSingleton<SprayerHarvestWatcher>();
        
        serviceCollection.AddTransient<SprayerMainMenuButtonProvider>();
        serviceCollection.AddTransient<SprayerSpatialServices>();
        serviceCollection.AddTransient<SpotSprayViewModel>();

        serviceCollection.AddTransient<SprayerSetupViewModel>();

        serviceCollection.AddTransient<SprayModeSetupViewModel>();
        // The pause button of the quad field view holds WPF colours, so naming its type loads WPF: it is registered
        // only where WPF runs (a Windows host), from a method of its own so that composing the rest does not load it.
        if (OperatingSystem.IsWindows())
            AddToggleSprayButton(serviceCollection);
        // Runs after the registrations above; with Microsoft's container, if it adds a service
        // type already registered here, its registration is the one a single-service resolve
        // returns.
        SprayerDeviceComposition.Compose(serviceCollection);
    }

    /// <summary>
    /// NoInlining stops the JIT from folding this body into Compose, which would put the
    /// ToggleSprayButton reference back into Compose and load WPF on every platform.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void AddToggleSprayButton(IServiceCollection serviceCollection) =>
        serviceCollection.AddTransient<ToggleSprayButton>();
}
