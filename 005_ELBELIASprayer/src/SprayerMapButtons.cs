/*
 * Supplies map buttons. A top-level map context, with no submap, gets one sprayer setup button;
 * any submap context gets an empty list.
 */
using System.Collections.Generic;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.Views;
using ELBELIA.Plugins.Hosting;
using ELBELIA.Plugins.Services;
using ELBELIA.Sprayer.Properties;
using GARRINIX.Window;

namespace ELBELIA.Sprayer
{
  public class SprayerMapButtons : IMapButtonProvider
  {
    public IReadOnlyList<IconButtonViewModel> GetButtons(
      IPluginHost pluginHost, 
      ISystemStorage systemStorage, 
      Alta.IApplicationServiceProvider serviceProvider, 
      IViewModelLocator locator, 
      Alta.Storage.Map.MapContext context)
    {
      var mapFactory = serviceProvider.GetService<IMapFactory>();
      var logger = serviceProvider.GetService<JS.Common.Logging.ILogger>();
      // Looked up before the submap check. The button keeps this map info and opens the map by its
      // path only when pressed.
      var systemMapInfo = systemStorage.GetMap(context.MapName);
      if (context.SubmapContext == null)
      {
        return new List<IconButtonViewModel>()
        {
          new SprayerSetupButton(systemMapInfo, mapFactory, logger)
        };
      }
      return new List<IconButtonViewModel>();
    }
  }
}
