/*
 * Icon button that opens the map's storage when pressed and shows the sprayer setup overlay. It
 * disposes that storage once the overlay is hidden.
 */
using GalaSoft.MvvmLight.Command;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.Views;
using JS.Common.Logging;
using Mvvm.Overlay;
using Mvvm.Overlay.Lightboxes;

namespace ELBELIA.Sprayer
{

  public class SprayerSetupButton : IconButtonViewModel
  {
    private readonly SystemMapInfo _systemMapInfo;
    private readonly IMapFactory _factory;
    private readonly ILogger _logger;
    /// <summary>
    /// Assigned on each press and disposed when that overlay hides.
    /// </summary>
    private IMapStorage _storage;
    public SprayerSetupButton(SystemMapInfo systemMapInfo, IMapFactory factory, ILogger logger)
    {
      _systemMapInfo = systemMapInfo;
      _factory = factory;
      _logger = logger;
      Command = new RelayCommand(WhenButtonPressed);
      Icon = ButtonIcons.SetupArrow;
      DisplayName = Properties.Resources.Sprayer_Setup;
    }

    private void WhenButtonPressed()
    {
      _logger.Debug("Sprayer setup button clicked");
      // Opened before the overlay is shown and kept until the hide callback runs.
      _storage = _factory.OpenMap(_systemMapInfo.Path);

      var sprayerSetup = new SprayerSetupMessage();
      sprayerSetup.WhenHidden(WhenMapSetupHides);
      sprayerSetup.Show();
    }

    private void WhenMapSetupHides(OverlayMessage<LightboxResult> obj)
    {
      // Closes the storage that was opened for this setup session.
      _storage.Dispose();
    }
  }
}
