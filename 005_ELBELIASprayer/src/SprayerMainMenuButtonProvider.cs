/*
 * Gives the main menu a spot spray button only while the sprayer device's ShowSpotSprayButton is
 * true. OnLoad builds the list the first time. The device property's ValueReceived event rebuilds
 * it on every value, so the button can appear or vanish at run time. Each build raises
 * ButtonsChanged so listeners can read Buttons again. The constructor subscribes to the device
 * event, and Dispose unsubscribes and disposes the buttons built last.
 */
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Sprayer.ViewModels;
using DorneBex.Core;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Sprayer;

[Injectable(InjectAs.Transient)]
public sealed class SprayerMainMenuButtonProvider : IMainMenuButtonProvider, IDisposable
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly Alta.Navigation.INavigatorManager _navigatorManager;
    private readonly Device.SprayerDevice _sprayer;

    /// <summary>
    /// Stays null until OnLoad or the first property value builds it, and Buttons returns it
    /// unchanged, so callers can see null before then.
    /// </summary>
    private IReadOnlyList<MainMenuButton>? _buttons;

    public SprayerMainMenuButtonProvider(Device.SprayerDevice sprayer, Alta.Navigation.INavigatorManager navigatorManager, ILoggerFactory loggerFactory)
    {
        _sprayer = sprayer ?? throw new ArgumentNullException(nameof(sprayer));
        _navigatorManager = navigatorManager ?? throw new ArgumentNullException(nameof(navigatorManager));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        _sprayer.ShowSpotSprayButtonProperty.ValueReceived += ShowSpotSprayButtonValueReceived;
    }

    public void Dispose()
    {
        _sprayer.ShowSpotSprayButtonProperty.ValueReceived -= ShowSpotSprayButtonValueReceived;

        // If nothing was built yet, there are no buttons to dispose.
        if (_buttons is null)
        {
            return;
        }

        foreach (var button in _buttons)
        {
            button.Dispose();
        }

        // Cleared so a second Dispose does not dispose the same buttons again.
        _buttons = null;
    }

    public IReadOnlyList<MainMenuButton>? Buttons => _buttons;

    public event EventHandler<AsyncEventArgs>? ButtonsChanged;

    public async Task OnLoad(IMainMenuViewModel parent)
    {
        CreateButtons();
        await RaiseButtonsChanged();
    }

    private void CreateButtons()
    {
        // The check reads the device's current value on each build, so a rebuild always follows
        // the latest received value.
        if (_sprayer.ShowSpotSprayButton)
        {
            _buttons = new MainMenuButton[]
            {
                new SpotSprayButton(_sprayer, _navigatorManager, _loggerFactory)
            };
        }
        else
        {
            _buttons = Array.Empty<MainMenuButton>();
        }
    }

    private async ValueTask RaiseButtonsChanged()
    {
        await ButtonsChanged.InvokeAsync(this);
    }

    private async void ShowSpotSprayButtonValueReceived(object? sender, ELBELIA.Devices.DeviceProperties.DevicePropertyValueReceivedEventArgs e)
    {
        // The list is rebuilt before the notification, so ButtonsChanged handlers read the new
        // list. The notification runs through the event args' HandleAsync.
        CreateButtons();
        await e.HandleAsync(async () =>
        {
            await RaiseButtonsChanged();
        });
    }
}
