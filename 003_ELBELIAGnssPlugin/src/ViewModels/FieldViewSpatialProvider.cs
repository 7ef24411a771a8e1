/*
 * Supplies plot labels for a map from the identifier context, and asks the map to redraw whenever
 * that context reports a change of selected identifier. It subscribes to the context in the
 * constructor and unsubscribes on dispose. It offers no legend or settings view model.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
    public class FieldViewSpatialProvider : SpatialProvider
    {
        private readonly IIdentifierContext _idContext;

        public FieldViewSpatialProvider([DisallowNull] IIdentifierContext idContext, IMapStorageAccess mapStorageAccess, ILoggerFactory loggerFactory) :
            base(mapStorageAccess, loggerFactory)
        {
            _idContext = idContext;
            _idContext.SelectedIdChanged += OnSelectedIdChanged;
        }

        public override ISpatialLegendViewModel? Legend => null;

        public override ISpatialSettingsViewModel? Settings => null;

        public override async ValueTask<string?> GetPlotText(PlotKey plotKey)
        {
            // Each plot's text is whatever the context returns as the first identifier value for
            // that plot key.
            return await _idContext.GetId1Value(plotKey);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Removing the handler stops a disposed provider from invalidating the map on later
            // selection changes.
            _idContext.SelectedIdChanged -= OnSelectedIdChanged;
        }

        private void OnSelectedIdChanged(object sender, EventArgs e) => NotifyMapInvalidated();
    }
}
