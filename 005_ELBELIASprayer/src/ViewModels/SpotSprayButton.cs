using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Sprayer.Device;
using Microsoft.Extensions.Logging;

// Needed to resolve name ambiguity between last open plugin version and current source (version has been incremented but not actual inherited class)
using TopLevelMenuButton = ELBELIA.Alta.Plugins.MainMenuButton;

namespace ELBELIA.Sprayer.ViewModels;

/// <summary>
/// Main-menu entry that opens the spot-spray pop-up, passing its device and navigator to the pop-up
/// message it shows.
/// </summary>
public class SpotSprayButton : TopLevelMenuButton
{
    private readonly INavigatorManager _navigatorManager;
    private readonly SprayerDevice _sprayerDevice;

    public SpotSprayButton(
        SprayerDevice sprayerDevice,
        INavigatorManager navigatorManager,
        ILoggerFactory loggerFactory)
        : base("SpotSpray", loggerFactory)
    {
        _sprayerDevice = sprayerDevice;
        _navigatorManager = navigatorManager;
        CustomContent = "Bullseye";
        DisplayName = Properties.Resources.SpotSpray;
    }

    protected override Task OnClick() => ShowSpotSprayMenu();

    /// <summary>
    /// A fresh message is built on each click, so the pop-up always gets the current device and
    /// navigator instead of reusing an earlier one.
    /// </summary>
    private Task ShowSpotSprayMenu() => new SpotSprayLightboxMessage
    {
        SprayerDevice = _sprayerDevice,
        NavigatorManager = _navigatorManager
    }.Show();
}
