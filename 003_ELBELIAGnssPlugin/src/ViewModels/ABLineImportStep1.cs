/*
 * Imports a field's AB line from another stored map into the AB line wizard, as the alternative to
 * capturing a new line. When the step appears it builds a fresh map list, refreshes it, and
 * enables Next only while a map is selected. Next reads that map's plot dimensions, captured A/B
 * points and first AB line through a short-lived storage access. It then opens the current map
 * again, copies the data into the wizard parent and hands that access to step 4. If the selected
 * map has no AB line, a warning is shown instead and the access is disposed.
 */
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.ViewModels.Maps;
using ELBELIA.Gnss.Plugin.Properties;
using ELBELIA.Gnss.Plugin.Views;
using GARRINIX.Geometry;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
  public class ABLineImportStep1 : ABLineWizardStep
  {
    #region Instance Fields

    private readonly IApplicationSettingsManager _applicationSettingsManager;
    private readonly IAsyncDispatcher _dispatcher;
    private readonly ISettings _appSettings;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// The identifier of the map open when the step was built; Next reopens this map as the import
    /// target.
    /// </summary>
    private MapProjectIdentifier _mapProjectIdentifier;
    private readonly IMapProjectManager _mapProjectManager;
    private readonly IViewFactory _viewFactory;
    private readonly IViewModelLocator _viewModelLocator;

    #endregion

    #region Constructors

    public ABLineImportStep1(FieldABLineWizardViewModel parent, IMapProjectManager mapProjectManager, ISettings appSettings,
      IApplicationSettingsManager applicationSettingsManager, IViewFactory viewFactory, IViewModelLocator viewModelLocator,
      IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory) : base(parent, loggerFactory)
    {
      _applicationSettingsManager = applicationSettingsManager ?? throw new System.ArgumentNullException(nameof(applicationSettingsManager));
      _dispatcher = dispatcher ?? throw new System.ArgumentNullException(nameof(dispatcher));
      _mapProjectManager = mapProjectManager ?? throw new System.ArgumentNullException(nameof(mapProjectManager));
      _appSettings = appSettings ?? throw new System.ArgumentNullException(nameof(appSettings));
      _viewFactory = viewFactory ?? throw new System.ArgumentNullException(nameof(viewFactory));
      _viewModelLocator = viewModelLocator ?? throw new System.ArgumentNullException(nameof(viewModelLocator));
      _loggerFactory = loggerFactory ?? throw new System.ArgumentNullException(nameof(loggerFactory));

      _mapProjectIdentifier = _mapProjectManager.MapAccess.Storage.MapProjectIdentifier;
    }

    #endregion

    #region Instance Properties

    public MapListViewModel MapList { get; private set; }

    #endregion

    #region Instance Methods

    /// <summary>
    /// Runs each time the step is shown, so a new list and subscription are made on every
    /// appearance and the maps are reloaded from storage.
    /// </summary>
    public override async Task OnAppeared(FieldABLineWizardMessage message)
    {
      await base.OnAppeared(message).ConfigureAwait(false);

      MapList = new MapListViewModel(_mapProjectManager, _appSettings, _viewModelLocator, _dispatcher,
        _loggerFactory.CreateLogger<MapListViewModel>());
      MapList.SelectedItemChanged += MapListOnSelectedItemChanged;
      await MapList.RefreshMaps().ConfigureAwait(false);
    }

    /// <summary>
    /// Null-conditional so Next stays disabled before OnAppeared has built the list.
    /// </summary>
    protected override bool CanGoNext()
    {
      return MapList?.SelectedMap != null;
    }

    protected override Task<IView> CreateView()
    {
      return Task.FromResult<IView>(_viewFactory.CreateView<ABLineImportStep1View>());
    }

    protected override async Task Next()
    {
      // A selection with no system map info makes Next do nothing, leaving the wizard on this
      // step.
      if (MapList.SelectedMap?.SystemMapInfo != null)
      {
        MapProjectIdentifier selectedMap = MapList.SelectedMap.SystemMapInfo.ProjectIdentifier;
        string otherMapName = selectedMap.Name;
        (PlotDimension originalPlotDimension, FieldABLine originalABLine, Point2D pointA, Point2D pointB) = await GetSelectedMapData(selectedMap)
          .ConfigureAwait(false);
        // The current map is opened as a second access so step 4 can write to it; it is disposed
        // in the finally below unless step 4 has loaded with it.
        IMapStorageAccess newMap = await _mapProjectManager.OpenMapProject(_mapProjectIdentifier, SubMapIdentifier.None).ConfigureAwait(false);

        try
        {
          MapInfo mapInfo = await newMap.Storage.GetMapInfo();

          if (originalABLine == null)
          {
            await UserNotification.ShowWarning(Resources.The_selected_map_does_not_have_an_AB_line, Resources.No_AB_Line)
              .ConfigureAwait(false);
          }
          else
          {
            Logger.LogInformation(
              "Copying existing AB line from {OtherMapName} to {MapName} \\n[plot length:{PlotLength}{PlotLengthUnits}] [alley length:{AlleyLength}{AlleyLengthUnits}] [plot width:{PlotWidth}{PlotWidthUnits}]",
              otherMapName,
              mapInfo.Name,
              originalPlotDimension.DisplayPlotLength,
              originalPlotDimension.DisplayPlotLengthUnits,
              originalPlotDimension.DisplayAlleyLength,
              originalPlotDimension.DisplayAlleyUnits,
              originalPlotDimension.DisplayPlotWidth,
              originalPlotDimension.DisplayPlotWidthUnits);
            // Copies the source map's layout into the wizard so later steps start from the
            // imported values rather than blank ones.
            Parent.PlotDimensions = originalPlotDimension;
            // Points captured and stored for the source map win; the AB line's own endpoints are
            // used only when storage returns null for them.
            Parent.APoint = pointA ?? originalABLine.PointA;
            Parent.BPoint = pointB ?? originalABLine.PointB;
            Parent.LoadCornerOrientation(originalABLine);
            // Gives the GNSS device the imported dimensions as well, so it matches what the wizard
            // parent now holds.
            Parent.GnssDevice.Manager.SetCurrentPlotDimensions(originalPlotDimension);
            await Parent.LoadStep(new ABLineStep4(this, Parent, _applicationSettingsManager, newMap, _viewFactory, _viewModelLocator,
              _loggerFactory, false)).ConfigureAwait(false);
            newMap = null;
          }
        }
        finally
        {
          newMap?.Dispose();
        }
      }
    }

    /// <summary>
    /// Returns the source map's data as a tuple; the AB line is null when the map stores none,
    /// which Next treats as "no AB line".
    /// </summary>
    private async Task<(PlotDimension, FieldABLine, Point2D, Point2D)> GetSelectedMapData(
      MapProjectIdentifier identifier)
    {
      // The identifier is resolved to its system map info first, and the project identifier from
      // that record is the one opened.
      SystemMapInfo systemMapInfo = await _mapProjectManager.GetMap(identifier).ConfigureAwait(false);
      IMapStorageAccess map = await _mapProjectManager.OpenMapProject(systemMapInfo.ProjectIdentifier, SubMapIdentifier.None)
        .ConfigureAwait(false);

      try
      {
        PlotDimension dimensions = await map.Storage.GetPlotDimensions().ConfigureAwait(false);
        Point2D originalA = await map.Storage.GetOriginalCapturedAPoint().ConfigureAwait(false);
        Point2D originalB = await map.Storage.GetOriginalCapturedBPoint().ConfigureAwait(false);
        FieldABLine[] abLines = await map.Storage.TryGetABLines().ConfigureAwait(false);
        // Only the first stored AB line is imported; any others are ignored.
        FieldABLine fieldABLine = abLines.FirstOrDefault();

        return new(dimensions, fieldABLine, originalA, originalB);
      }
      finally
      {
        // The source map is needed only for these reads, so its access is always released before
        // returning, even if a read throws.
        map?.Dispose();
      }
    }

    /// <summary>
    /// Re-evaluating commands here lets Next follow CanGoNext as the selection changes.
    /// </summary>
    private void MapListOnSelectedItemChanged(object sender, SelectedMapChangedEventArgs mapChangedEventArgs)
    {
      InvalidateCommands();
    }

    #endregion
  }
}
