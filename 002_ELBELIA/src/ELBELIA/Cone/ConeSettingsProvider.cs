/*
 * Presents a cone device as a settings panel. The name, image and settings source come straight
 * from the device, and the panel items are built lazily as a single firmware item. Subscriptions
 * to SettingsChanged pass through to the device, and Cleanup releases the items so the next
 * PanelItems read rebuilds them.
 */
using System.Collections.Generic;
using ELBELIA.Alta;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Cone.Device;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Cone
{
  public class ConeSettingsProvider : ISettingPanelProvider
  {
    private readonly ConeDevice _coneDevice;
    private readonly JS.Common.Logging.ILogger _logger;
    private readonly ELBELIA.Alta.Views.IViewFactory _viewFactory;
    private IList<ISettingPanelItem> _items;

    public ConeSettingsProvider(ConeDevice coneDevice)
    {
      _coneDevice = coneDevice;
      // The view factory and logger are resolved once from the device's service provider and
      // reused whenever the firmware item is created.
      _viewFactory = _coneDevice.Configuration.ApplicationServiceProvider.GetService<ELBELIA.Alta.Views.IViewFactory>();
      _logger = _coneDevice.Configuration.ApplicationServiceProvider.GetService<JS.Common.Logging.ILogger>();
    }

    public string DisplayName => _coneDevice.DisplayName;

    public string ImagePath => _coneDevice.ImagePath;

    public ISettingsProvider SettingsProvider => _coneDevice;

    public IInfoProvider InfoProvider => null;

    public IList<ISettingPanelItem> PanelItems => _items ?? (_items = new List<ISettingPanelItem>
    {
      new FirmwareListItem(_coneDevice, _coneDevice, _viewFactory, _logger)
    });

    public event System.EventHandler SettingsChanged
    {
      add { _coneDevice.SettingsChanged += value; }
      remove { _coneDevice.SettingsChanged -= value; }
    }

    public void Cleanup()
    {
      if (_items != null)
      {
        foreach (var item in _items)
        {
          item.Cleanup();
        }

        // Clearing the list after cleanup makes a later PanelItems read build a fresh firmware
        // item instead of returning cleaned-up ones.
        _items = null;
      }
    }
  }
}
