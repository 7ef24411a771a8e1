// The diagnostics provider as the host asks it for buttons, category icons and custom views (the views themselves
// are WPF and are only built when a WPF host shows them).
using DorneBex.Wpf;
using ELBELIA.Alta.Plugins;
using ELBELIA.Gnss.Plugin;
using ELBELIA.Gnss.Plugin.Properties;
using Xunit;

namespace Embedded.Tests.Gnss;

[Collection(GnssCollection.Name)]
public class DiagnosticsTests
{
    [Fact]
    public async Task Diagnostics_offer_trip_reset_with_a_map_position_icon_and_ntrip_view_with_a_caster()
    {
        await using var gnss = await GnssPluginHost.Load();
        var host = gnss.Host;
        var diagnostics = host.GetService<IDiagnosticsProvider>(host.FindPlugin<GnssAttachmentPluginCreator>()!)!;
        var noteDiagnostics = host.GetService<IDiagnosticsProvider>(host.FindPlugin<GnssPluginCreator>()!)!;
        Assert.Same(gnss.Attachment, diagnostics.Device);

        // The trip reset needs a map, and only the attachment trips.
        Assert.Empty(diagnostics.GetDiagnosticsButtons());
        await host.CreateAndActivateMap("field", 4, 4);
        Assert.Equal(Resources.Reset_Trip, Assert.Single(diagnostics.GetDiagnosticsButtons()).DisplayName);
        Assert.Empty(noteDiagnostics.GetDiagnosticsButtons());

        var position = gnss.Attachment.GnssModule.DiagnosticsPositionGroup.CategoryName;
        Assert.Contains(diagnostics.Diagnostics, c => c.CategoryName == position);
        foreach (var category in diagnostics.Diagnostics)
        {
            Assert.Equal(category.CategoryName == position ? ButtonIcons.CoordinateView : null, diagnostics.GetDiagnosticIcon(category));
        }

        Assert.Equal([Resources.Sky_Plot, Resources.NmeaConsole], diagnostics.GetCustomCategoryViews().Select(v => v.DisplayName));
        gnss.Attachment.GnssModule.NtripManager.CasterAddress = "127.0.0.1";
        Assert.Equal(3, diagnostics.GetCustomCategoryViews().Count);
    }
}
