/*
 * Provides map-level services for the GNSS plugin: toolbar buttons for AB-line setup and clearing
 * coverage, copying GNSS field data when a map is duplicated, and export support through a
 * distance-trip exporter. GetButtons offers the buttons only on a top-level map context. OnMapCopy
 * moves AB lines, the originally captured A and B points and the stacked plot layout from the
 * source storage to the copy. CreateExporter hands the chosen attributes to
 * DistanceTripMapExporter.
 */
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.ViewModels.Maps;
using GARRINIX.Geometry;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ELBELIA.Gnss.Plugin
{
    public class GnssAttachmentMapServices : IMapManagementService, IMapButtonProvider, IDisposable
    {
        private readonly IMapProjectManager _mapProjectManager;
        private readonly IFieldObserver _fieldObserver;
        private readonly ILoggerFactory _loggerFactory;

        /// <summary>
        /// Each dependency is required and null-checked here, so the buttons built later can rely
        /// on them.
        /// </summary>
        public GnssAttachmentMapServices(IMapProjectManager mapProjectManager, IFieldObserver fieldObserver, ILoggerFactory loggerFactory)
        {
            _mapProjectManager = mapProjectManager ?? throw new ArgumentNullException(nameof(mapProjectManager));
            _fieldObserver = fieldObserver ?? throw new ArgumentNullException(nameof(fieldObserver));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        public void Dispose()
        {
           
        }

        public Task<IReadOnlyList<IconButtonViewModel>> GetButtons(MapProjectContext context)
        {
            // A context with a SubMapContext gets an empty list, so both buttons exist only on the
            // main map; each call creates fresh button instances bound to context.Identifier.
            if (context.SubMapContext == null)
            {
                return Task.FromResult(
                    (IReadOnlyList<IconButtonViewModel>)new List<IconButtonViewModel>()
                    {
                        new ABLineWizardButton(_mapProjectManager, context.Identifier, _fieldObserver, _loggerFactory),
                        new ClearCoverageButton(_mapProjectManager, context.Identifier, _loggerFactory)
                    });
            }

            return Task.FromResult(Array.Empty<IconButtonViewModel>() as IReadOnlyList<IconButtonViewModel>);
        }

        public async Task OnMapCopy(MapInfo copiedMapInfo, IGeoMapStorage copiedMapStorage, IGeoMapStorage originalMapStorage)
        {
            // Both values are read before either check, and AB lines are saved only when lines and
            // plot dimensions are both present, because SaveABLines takes them together.
            FieldABLine[] storedAbLines = await originalMapStorage.TryGetABLines();
            PlotDimension plotDimension = await originalMapStorage.GetPlotDimensions();
            if (storedAbLines != null)
            {
                if(plotDimension != null)
                {
                    await copiedMapStorage.SaveABLines(storedAbLines, plotDimension);
                }
            }

            // The captured A and B points are copied only as a pair; if either one is missing,
            // neither is written.
            Point2D originalA = await originalMapStorage.GetOriginalCapturedAPoint();
            Point2D originalB = await originalMapStorage.GetOriginalCapturedBPoint();
            if(originalA != null && originalB != null)
            {
                await copiedMapStorage.SaveOriginalCapturedAPoint(originalA);
                await copiedMapStorage.SaveOriginalCapturedBPoint(originalB);

            }

            // The stacked plot configuration is passed to the copy exactly as read, with no check.
            var stackPlotConfiguration = await originalMapStorage.GetStackedPlotsConfiguration();
            await copiedMapStorage.SetStackedPlotsConfiguration(stackPlotConfiguration);
        }

        public Task OnDeleteMap(MapInfoViewModel selectedMap, ref bool preventDelete)
        {
            return Task.CompletedTask;
        }

        public Task<bool> CanExport(IMapStorageAccess mapStorageAccess, IReadOnlyList<SpatialAttribute> exportAttributes, string exportFilepath, bool includeAdvanced)
        {
            if(exportAttributes.Any(a => 
                a.SpatialAttributeType == SpatialAttributeType.Trait 
                && a.Name.Equals("DistanceFromLastTrip") ||
                a.Name.Equals("TripDistance") ||
                a.Name.Equals("TripLatitude") ||
                a.Name.Equals("TripType")))
            {
                return Task.FromResult(true);
            }

            return Task.FromResult(false);
        }

        public IMapExporter CreateExporter(
            IMapStorageAccess mapStorageAccess, 
            SubMapIdentifier subMapIdentifier,
            IList<SpatialAttribute> exportAttributes,
            ILoggerFactory loggerFactory,
            bool includeCycleData = false)
        {
            // The loggerFactory passed in, not the one this service holds, goes to the exporter,
            // along with the includeCycleData flag.
            return new DistanceTripMapExporter(mapStorageAccess, subMapIdentifier, exportAttributes, loggerFactory, includeCycleData);
        }
    }
}
