// Test-side pieces for the H2 generic plugins: the host stand-in with both H2 plugins loaded as the host loads them,
// each device's stand-in gauge on its CAN bus, the notifications kept and answered for the test.
using Xunit;
using System.Collections.Concurrent;
using DorneBex.Mvvm.Notification;
using ELBELIA.Alta.Hosting;
using Embedded.Tests.Gnss;
using ELBELIA.Devices;
using ELBELIA.Devices.Plugin.H2.Generic.Attachment;
using ELBELIA.Devices.Plugin.H2.Generic.PlotCollector;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Embedded.Tests.H2;

internal sealed class H2PluginHost : IAsyncDisposable
{
    private readonly string _root;

    private H2PluginHost(string root)
    {
        _root = root;
        Host = new PluginHost(root, minimumLevel: LogLevel.Warning);
        NotificationCenter.Posted += WhenNotified;
        NotificationCenter.Answer = record => record.Actions.FirstOrDefault(a => a.Text == AnswerWith);
        CollectorGauge = new H2GaugeStandIn("Generic Harvest") { GrainGageType = GrainGageType.GenericHarvest };
        AttachmentGauge = new H2GaugeStandIn("Generic Attachment") { GrainGageType = GrainGageType.GenericAttachment };
    }

    public PluginHost Host { get; }

    public H2GaugeStandIn CollectorGauge { get; }

    public H2GaugeStandIn AttachmentGauge { get; }

    public H2GenericPlotCollectorDevice Collector => Host.Devices.OfType<H2GenericPlotCollectorDevice>().Single();

    public H2GenericAttachmentDevice Attachment => Host.Devices.OfType<H2GenericAttachmentDevice>().Single();

    public ScriptingService Scripts => (ScriptingService)Host.Services.GetRequiredService<IScriptingService>();

    public ConcurrentQueue<NotificationRecord> Notifications { get; } = new();

    /// <summary>The text of the action picked on notifications with actions (none when null).</summary>
    public string? AnswerWith { get; set; }

    /// <summary>A host in a fresh folder with both H2 plugins loaded.</summary>
    public static async Task<H2PluginHost> Load()
    {
        var host = new H2PluginHost(Path.Combine(Path.GetTempPath(), "t004-" + Guid.NewGuid().ToString("N")));
        await host.Host.LoadPlugin<H2GenericPlotCollectorDeviceCreator>();
        await host.Host.LoadPlugin<H2GenericAttachmentDeviceCreator>();
        return host;
    }

    /// <summary>Writes a script file (content is not run: the body given to the scripting service is).</summary>
    public static void WriteScript(string configurationRoot, string name)
    {
        var folder = Path.Combine(configurationRoot, "Scripts");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, name), "# " + name + Environment.NewLine);
    }

    /// <summary>Both devices enabled as the host enables them, the attachment attached to the collector, collection on.</summary>
    public async Task EnableAttachAndCollect()
    {
        Assert.True(await Host.EnableDevice(Collector));
        Assert.True(await Host.EnableDevice(Attachment));
        await Collector.AttachDevice(Attachment);
        Assert.True(Attachment.CommandProcessor?.IsEnabled, "attachment connected");
        await Collector.StartCollection();
        await Wait.Until(() => AttachmentGauge.InHarvest && CollectorGauge.InHarvest, what: "harvest mode");
    }

    private void WhenNotified(object? sender, NotificationRecord record) => Notifications.Enqueue(record);

    public async ValueTask DisposeAsync()
    {
        NotificationCenter.Posted -= WhenNotified;
        NotificationCenter.Answer = null;
        await Host.DisposeAsync();
        await CollectorGauge.DisposeAsync();
        await AttachmentGauge.DisposeAsync();
        try
        {
            Directory.Delete(_root, true);
        }
        catch (IOException)
        {
        }
    }
}
