/*
 * Exposes a SprayerDevice as a settings panel. The display name, image and settings provider all
 * come from the device. The panel items are built on first use and hold a single firmware item.
 * SettingsChanged subscriptions are passed straight to the device's own event. Cleanup cleans up
 * the items and drops the cached list, so the next read of PanelItems builds a fresh one.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Alta.Views;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Properties;

namespace ELBELIA.Sprayer
{
  public class SprayerSettingsProvider : ISettingPanelProvider
  {
    private readonly SprayerDevice _sprayerDevice;
    private IList<ISettingPanelItem> _items;
    private readonly IViewFactory _viewFactory;
    private readonly JS.Common.Logging.ILogger _logger;
    public SprayerSettingsProvider(SprayerDevice sprayerDevice)
    {
      _sprayerDevice = sprayerDevice;
      // Services are resolved once, at construction, from the device's configuration.
      _viewFactory = _sprayerDevice.Configuration.ApplicationServiceProvider.GetService<IViewFactory>();
      _logger = _sprayerDevice.Configuration.ApplicationServiceProvider.GetService<JS.Common.Logging.ILogger>();
    }

    public string DisplayName
    {
      get { return _sprayerDevice.DisplayName; }
    }

    public string ImagePath
    {
      get { return _sprayerDevice.ImagePath; }
    }

    public ISettingsProvider SettingsProvider
    {
      get { return _sprayerDevice; }
    }

    public IInfoProvider InfoProvider
    {
      // This panel has no info provider.
      get { return null; }
    }

    public IList<ISettingPanelItem> PanelItems
    {
      get
      {
        // Created on first access and cached until Cleanup.
        return _items ?? (_items = new List<ISettingPanelItem>
        {
          new FirmwareListItem(_sprayerDevice, _sprayerDevice, _viewFactory, _logger) 
        });
      }
    }

    public event EventHandler SettingsChanged
    {
      // Handlers are stored on the device, not here.
      add { _sprayerDevice.SettingsChanged += value; }
      remove { _sprayerDevice.SettingsChanged -= value; }
    }

    public void Cleanup()
    {
      // Clearing the cache lets PanelItems rebuild after cleanup.
      if (_items != null)
      {
        foreach(var setting in _items)
          setting.Cleanup();
        _items = null;
      }
    }

    
  }
}
