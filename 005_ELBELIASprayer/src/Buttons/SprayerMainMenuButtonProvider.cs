/*
 * Supplies the sprayer plugin's main menu buttons: a single SpotSprayButton, built lazily on the
 * first read of Buttons. Building the list raises ButtonsChanged. Cleanup tears the buttons down
 * and clears the cache, so the next read rebuilds them and raises the event again. OnLoad only
 * stores the objects it is handed.
 */
using System;
using System.Collections.Generic;
using ELBELIA.Alta;
using ELBELIA.Alta.Navigation;
using ELBELIA.Plugins.Hosting;
using ELBELIA.Plugins.Services;
using ELBELIA.Sprayer.Device;
using JS.Common.Logging;

namespace ELBELIA.Sprayer.Buttons
{
  public class SprayerMainMenuButtonProvider : IMainMenuButtonProvider
  {
    private readonly INavigatorManager _navigatorManager;
    private readonly SprayerDevice _sprayer;
    private IApplicationServiceProvider _applicationServices;
    private IEnumerable<MainMenuButton> _buttons;
    private IPluginHost _host;
    private ILogger _logger;
    private IMainMenuViewModel _parent;

    public SprayerMainMenuButtonProvider(SprayerDevice sprayer, INavigatorManager navigatorManager)

    {
      _sprayer = sprayer;
      _navigatorManager = navigatorManager;
    }

    public IEnumerable<MainMenuButton> Buttons
    {
      get
      {
        // Null means the buttons have not been built yet or were cleaned up. The field is assigned
        // before ButtonsChanged fires, so a handler that reads Buttons again gets the cached list
        // instead of building another.
        if (_buttons == null)
        {
          _buttons = CreateButtons();
          RaiseButtonsChanged();
        }

        return _buttons;
      }
    }

    public event EventHandler ButtonsChanged;

    public void Cleanup()
    {
      if (_buttons != null)
      {
        foreach (var button in _buttons)
        {
          // Each button detaches its own handlers here; for example, SpotSprayButton unsubscribes
          // from the device property event.
          button.Cleanup();
        }

        _buttons = null;
      }
    }

    public void OnLoad(IMainMenuViewModel parent, IPluginHost host, IApplicationServiceProvider applicationServices, ILogger logger)
    {
      _parent = parent;
      _host = host;
      _applicationServices = applicationServices;
      _logger = logger;
    }

    public void RaiseButtonsChanged()
    {
      ButtonsChanged?.Invoke(this, EventArgs.Empty);
    }

    private List<MainMenuButton> CreateButtons()
    {
      var buttons = new List<MainMenuButton>
                    {
                      new SpotSprayButton(_sprayer, _navigatorManager)
                    };

      return buttons;
    }
  }
}
