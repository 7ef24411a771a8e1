/*
 * Supplies sprayer hooks for map management: a setup button on top-level maps, an exporter for
 * sub-maps, and handlers for delete, copy and disposal that do nothing. The injected project
 * manager and logger factory are handed to the setup button; export checks report success without
 * inspecting their inputs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.ViewModels.Maps;
using ELBELIA.Sprayer.ViewModels;
using DorneBex.Core;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Sprayer.Maps;

[Injectable(InjectAs.Transient)]
public class SprayerMapServices(IMapProjectManager mapProjectManager, ILoggerFactory loggerFactory)
    : IMapManagementService, IMapButtonProvider
{
    /// <summary>
    /// Null arguments fail at construction instead of later, when a button is built.
    /// </summary>
    private readonly IMapProjectManager _mapProjectManager = mapProjectManager ?? throw new ArgumentNullException(nameof(mapProjectManager));
    private readonly ILoggerFactory _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

    #region Public Methods

    public Task<IReadOnlyList<IconButtonViewModel>> GetButtons(MapProjectContext context)
    {
        // A context without a sub-map means a top-level map, which gets exactly one setup button;
        // sub-maps get an empty list.
        if (context.SubMapContext is null)
            return Task.FromResult<IReadOnlyList<IconButtonViewModel>>([new SprayerSetupButton(context.Identifier, _mapProjectManager, _loggerFactory)]);

        return Task.FromResult<IReadOnlyList<IconButtonViewModel>>(Array.Empty<IconButtonViewModel>());
    }

    public Task<bool> CanExport(IMapStorageAccess mapStorageAccess, IReadOnlyList<SpatialAttribute> exportAttributes,
        string exportFilepath, bool includeAdvancedData)
    {
        return Task.FromResult(true);
    }

    public IMapExporter CreateExporter(IMapStorageAccess mapStorageAccess, SubMapIdentifier subMapIdentifier,
        IList<SpatialAttribute> exportAttributes, ILoggerFactory loggerFactory, bool includeCycleData = false)
    {
        // Uses the loggerFactory argument rather than the injected one, and leaves cycle data out
        // unless asked.
        return new SprayerMapExporter(mapStorageAccess, subMapIdentifier, exportAttributes, loggerFactory, includeCycleData);
    }

    public Task OnDeleteMap(MapInfoViewModel selectedMap, ref bool preventDelete)
    {
        // preventDelete is left unchanged, so this handler never blocks deletion.
        return Task.CompletedTask;
    }

    public Task OnMapCopy(MapInfo copiedMapInfo, IGeoMapStorage copiedMapStorage, IGeoMapStorage originalMapStorage)
    {
        return Task.CompletedTask;
    }

    public void Dispose()
    {
    }

    #endregion
}
