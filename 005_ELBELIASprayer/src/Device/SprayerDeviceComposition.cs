using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Core;
using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.Sprayer.Device;

/// <summary>
/// Dependency injection composition for the sprayer device
/// </summary>
[InjectableComposition]
internal static class SprayerDeviceComposition
{
    /// <summary>Key of the sprayer device service (the same singleton device, asked for by SprayModeSetup).</summary>
    public const string SPRAYERDEVICE_SERVICE_KEY = "SprayerDevice";

    /// <summary>
    /// Configures the Microsoft.Extensions.DependencyInjection services required for sprayer device operation.
    /// Microsoft DI doesn't support specifying constructor parameters by type, hence requiring all
    /// this setup. This setup method has to bring dependencies together which makes sense
    /// because it's a composition class.
    ///  </summary>
    public static void Compose(IServiceCollection collection)
    {
        // Registered as a singleton, so one device exists for the application, built on first
        // resolution.
        collection.AddSingleton<SprayerDevice>
        (
            s =>
            {
                var configuration = s.GetRequiredService<PluginConfiguration>();
                var firmwareDevice = s.GetRequiredService<ISprayerFirmwareDevice>();
                // Each device gets its own script runner, created from the scripting service here
                // rather than resolved as a shared registration.
                var sprayerScriptRunner = s.GetRequiredService<ELBELIA.Devices.Scripting.IScriptingService>().CreateScriptRunner();                
                // Lazy defers building the spray controller until the device first uses it, so
                // resolving the device does not construct the controller.
                var sprayControllerFactory = s.GetRequiredService<Lazy<ISprayController>>();
                var loggerFactory = s.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
                // Arguments are passed explicitly and in constructor order, since the container
                // alone cannot pick these constructor parameters by type.
                return new SprayerDevice
                    (
                        configuration
                        , firmwareDevice
                        , sprayerScriptRunner
                        , sprayControllerFactory
                        , loggerFactory
                    );

            }
        );
        collection.AddKeyedSingleton<ISprayerDevice>(SPRAYERDEVICE_SERVICE_KEY, (s, _) => s.GetRequiredService<SprayerDevice>());
    }
}
