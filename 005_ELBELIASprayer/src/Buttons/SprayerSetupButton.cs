/*
 * Map-screen button that opens the sprayer setup lightbox. The map storage is opened on press and
 * stays open until the lightbox hides.
 */
using GalaSoft.MvvmLight.Command;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.Views;
using ELBELIA.Sprayer.Device;
using JS.Common.Logging;
using Mvvm.Overlay;
using Mvvm.Overlay.Lightboxes;

namespace ELBELIA.Sprayer.Buttons
{
  public class SprayerSetupButton : IconButtonViewModel
  {
    private readonly IMapFactory _factory;
    private readonly ILogger _logger;
    private readonly SystemMapInfo _systemMapInfo;
    /// <summary>
    /// Guards _storage so the press handler and the hide callback never run at the same time.
    /// </summary>
    private readonly object _doubleClickLock = new object();
    private IMapStorage _storage;

    public SprayerSetupButton(SystemMapInfo systemMapInfo, IMapFactory factory, ILogger logger)
    {
      _systemMapInfo = systemMapInfo;
      _factory = factory;
      _logger = logger;

      Command = new RelayCommand(WhenButtonPressed);
      Icon = ButtonIcons.Tools;
      DisplayName = Properties.Resources.Applicator_Setup;
    }

    private void WhenButtonPressed()
    {
      lock (_doubleClickLock)
      {
        // A non-null storage means a setup lightbox is already showing, so repeated or double
        // clicks are ignored until it hides.
        if ( _storage != null)
        {
          return;
        }

        _logger.Debug("Sprayer setup button clicked");
        _storage = _factory.OpenMap(_systemMapInfo.Path);

        var setupWindow = new SprayerSetupMessage();
        // The hide callback is registered before Show. It disposes and clears the storage opened
        // above, which lets the next press open the setup again.
        setupWindow.WhenHidden(WhenMapSetupHides);
        setupWindow.Show();
      }
    }

    private void WhenMapSetupHides(OverlayMessage<LightboxResult> obj)
    {
      lock (_doubleClickLock)
      {
        _storage.Dispose();
        _storage = null;
      }
    }
  }
}
