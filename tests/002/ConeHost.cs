// Test-side pieces for the cone planter plugin: the host stand-in with the GNSS attachment plugin (tests/003's
// GnssPluginHost) and the cone plugin loaded as the host loads them, the cone enabled on its hardware emulator.
using ELBELIA.Alta.Hosting;
using ELBELIA.Alta.Plugins;
using ELBELIA.Plugins.Hosting;
using ELBELIA.Cone;
using ELBELIA.Cone.Device;
using Embedded.Tests.Gnss;
using Xunit;

namespace Embedded.Tests.Cone;

internal sealed class ConeHost : IAsyncDisposable
{
    private ConeHost(GnssPluginHost gnss, IPlugin plugin)
    {
        Gnss = gnss;
        Plugin = plugin;
    }

    public GnssPluginHost Gnss { get; }

    public PluginHost Host => Gnss.Host;

    public IPlugin Plugin { get; }

    public ConeDevice Cone => (ConeDevice)Plugin.Instance!;

    public ConeController Controller => (ConeController)Cone.ConeController;

    /// <summary>The cone's live settings file (under its configuration folder).</summary>
    public string SettingsFile => Path.Combine(Plugin.Configuration.ConfigurationRoot, "Settings", "ConePlanterDeviceSettings.json");

    /// <summary>The seed copy of the settings in the plugin's install folder.</summary>
    public string SeedFile => Path.Combine(Plugin.Configuration.PluginRoot, "Settings", "ConePlanterDeviceSettings.json");

    /// <summary>A host with the GNSS attachment and the cone plugins loaded; the cone enabled on its emulator unless told not to.</summary>
    public static async Task<ConeHost> Load(bool enable = true, Action<ConeHost>? beforeEnable = null)
    {
        var gnss = await GnssPluginHost.Load();
        var plugin = await gnss.Host.LoadPlugin<ConePluginCreator>();
        var host = new ConeHost(gnss, plugin);
        beforeEnable?.Invoke(host);
        if (enable)
        {
            Assert.True(await gnss.Host.EnableDevice(host.Cone, useEmulator: true), "the cone did not enable on its emulator");
        }

        return host;
    }

    public ValueTask DisposeAsync() => Gnss.DisposeAsync();
}
