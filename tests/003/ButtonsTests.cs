// The map buttons (AB line wizard, clear coverage) and the field layout main-menu button as the host shows and
// clicks them; the screens open headless.
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm.Notification;
using DorneBex.Wpf.ViewModels;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Gnss.Plugin;
using ELBELIA.Gnss.Plugin.Properties;
using ELBELIA.Gnss.Plugin.ViewModels;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using Xunit;

namespace Embedded.Tests.Gnss;

[Collection(GnssCollection.Name)]
public class ButtonsTests
{
    /// <summary>
    /// The cast lets the click be awaited until the command finishes.
    /// </summary>
    private static Task Click(IconButtonViewModel button) => ((IAsyncRelayCommand)button.Command).ExecuteAsync(null);

    [Fact]
    public async Task Map_buttons_open_the_wizard_on_their_map_and_clear_its_coverage()
    {
        await using var gnss = await GnssPluginHost.Load();
        var host = gnss.Host;
        var map = await host.CreateAndActivateMap("field", 4, 4);
        await host.Maps.MapAccess.Storage.SaveDrivenTracks([[new Point2D(1, 2), new Point2D(3, 4)]]);
        // With no map active, the button has to open its own map.
        await host.Maps.DeactivateMap();
        var provider = host.GetService<IMapButtonProvider>(host.FindPlugin<GnssAttachmentPluginCreator>()!)!;

        // A sub-map context gets no buttons.
        Assert.Empty(await provider.GetButtons(new MapProjectContext(map, subMapContext: "part")));
        var buttons = await provider.GetButtons(new MapProjectContext(map));
        Assert.Equal([Resources.AB_Line, Resources.ClearGNSSCoverage], buttons.Select(b => b.DisplayName));

        // The wizard opens on the button's map; the map is let go when the wizard is hidden.
        await Click(buttons[0]);
        var wizard = Assert.Single(host.Screens.ShownScreens);
        Assert.IsType<FieldABLineWizardMessage>(wizard);
        Assert.Equal("field", host.Maps.MapAccess.MapContext.Name);
        Assert.True(await wizard.TryHide());
        // Hiding the wizard unloads the map it opened.
        Assert.False(host.Maps.MapAccess.IsLoaded);

        // Clearing asks first; Delete empties the stored tracks.
        NotificationCenter.Answer = r => r.Actions.FirstOrDefault(a => a.Text == Resources.Delete);
        try
        {
            await Click(buttons[1]);
            await Wait.Until(() => gnss.Notifications.Any(n => n.Title == Resources.ClearGNSSCoverageSuccessCaption), what: "the cleared toast");
        }
        finally
        {
            NotificationCenter.Answer = null;
        }

        // Reopening the map reads its stored tracks, not in-memory state.
        using var storage = await host.Maps.OpenMapProject(map, SubMapIdentifier.None);
        Assert.Empty(await storage.Storage.GetDrivenTracks());
    }

    [Fact]
    public async Task Field_layout_button_needs_an_enabled_device_and_opens_the_wizard_on_its_own_map()
    {
        await using var gnss = await GnssPluginHost.Load();
        var host = gnss.Host;
        var attachmentMenu = host.GetService<IMainMenuButtonProvider>(host.FindPlugin<GnssAttachmentPluginCreator>()!)!;
        var noteMenu = host.GetService<IMainMenuButtonProvider>(host.FindPlugin<GnssPluginCreator>()!)!;
        await attachmentMenu.OnLoad(null!);
        await noteMenu.OnLoad(null!);
        // The attachment plugin offers no main-menu button; the field layout button comes from the
        // GNSS plugin.
        Assert.Empty(attachmentMenu.Buttons);
        var button = Assert.Single(noteMenu.Buttons);
        Assert.Equal(Resources.FieldLayout, button.DisplayName);
        // The button is disabled until a GNSS device is enabled.
        Assert.False(button.Command.CanExecute(null));

        await gnss.FeedEmulator(gnss.Attachment, new ManualEmulatorNavigator(), new GnssPosition(41.751367, -111.811878, 2000));
        Assert.True(await host.EnableDevice(gnss.Attachment));
        Assert.True(button.Command.CanExecute(null));
        await Click(button);
        var wizard = Assert.IsType<FieldABLineWizardMessage>(Assert.Single(host.Screens.ShownScreens));
        Assert.True(wizard.IsFieldLayout);
        Assert.Equal("FieldLayout", host.Maps.MapAccess.MapContext.Name);
        // The layout wizard runs on its own 1 × 1 map named FieldLayout, not on a field map.
        Assert.Equal(new ELBELIA.Alta.Map.MapSize(1, 1), host.Maps.MapAccess.MapContext.MapSize);
        Assert.True(await wizard.TryHide());
        Assert.False(host.Maps.MapAccess.IsLoaded);
    }
}
