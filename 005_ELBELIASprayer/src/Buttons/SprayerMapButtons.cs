/*
 * Supplies map-screen buttons for the sprayer plugin: one setup button when a top-level map is
 * shown, and an empty list inside a submap.
 */
using System.Collections.Generic;
using ELBELIA.Alta;
using ELBELIA.Alta.Setup;
using ELBELIA.Plugins.Hosting;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.Views;
using ELBELIA.Plugins.Services;
using JS.Common.Logging;

namespace ELBELIA.Sprayer.Buttons
{
  public class SprayerMapButtons : IMapButtonProvider
  {
    private readonly IMapFactory _factory;
    private readonly ILogger _logger;

    public SprayerMapButtons(IMapFactory factory, ILogger logger)
    {
      _factory = factory;
      _logger = logger;
    }

    public IReadOnlyList<IconButtonViewModel> GetButtons(IPluginHost pluginHost, ISystemStorage systemStorage, IApplicationServiceProvider serviceProvider, IViewModelLocator locator, MapContext context)
    {
      // Looks up the stored map by the context's map name. The setup button later opens the path
      // from this info when pressed.
      var systemMapInfo = systemStorage.GetMap(context.MapName);

      // A null SubmapContext marks the top-level map view.
      if (context.SubmapContext == null)
      {
        return new List<IconButtonViewModel>
               {
                 new SprayerSetupButton(systemMapInfo, _factory, _logger)
               };
      }

      return new List<IconButtonViewModel>();
    }
  }
}
