/*
 * Supplies the quad screen with a field view when the current map has harvest AB-line data. It is
 * registered as a singleton. It reads AB lines from the map storage both when a quad setup is
 * about to load and each time views are requested, keeping the last result in _abLines.
 */
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Views;
using ELBELIA.Gnss.Plugin.ViewModels;
using ELBELIA.Gnss.Plugin.Views;
using ELBELIA.Gnss.Plugin.Properties;
using DorneBex.Core;
using DorneBex.Wpf;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ELBELIA.Alta.Navigation;

namespace ELBELIA.Gnss.Plugin
{
    [Injectable(InjectAs.Singleton)]
    public sealed class GnssAttachmentQuadScreenProvider : IQuadViewProvider, IDisposable
    {
        private readonly IMapStorageAccess _mapStorageAccess;
        private FieldABLine[] _abLines;

        public GnssAttachmentQuadScreenProvider(IMapStorageAccess mapStorageAccess)
        {
            _mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
        }

        public void Dispose()
        {
            
        }

        public async Task<IReadOnlyList<IQuadView>> GetQuadViews()
        {
            return await CreateQuadViews();
        }

        public async Task OnPreviewLoadQuadSetup(QuadSetup quadSetup, bool isDefault)
        {
            _abLines = await _mapStorageAccess.Storage.TryGetABLines();
        }

        private async Task<IReadOnlyList<IQuadView>> CreateQuadViews()
        {
            _abLines = await _mapStorageAccess.Storage.TryGetABLines();
            // A null array makes the lifted comparison false, so the stored capture flag is read
            // only when no AB lines exist; with, say, two stored lines the flag is never read.
            bool harvestAbLineCaptured = _abLines?.Length > 0 || await _mapStorageAccess.Storage.GetHarvestAbLineCaptureFlag();
            if (harvestAbLineCaptured)
            {
                // Exactly one field view is offered, placed at the first row and first column.
                return new List<IQuadView>
                {
                    new QuadView<QuadFieldHostView, QuadFieldHostViewModel>(ButtonIcons.CoordinateView, Resources.field, Resources._Field, false, NavigationOrder.FirstRowFirstColumn, new NavigationOrder[1])
                };
            }

            // With no AB lines and no capture flag the list is empty, so no quad view is offered.
            return new List<IQuadView>();
        }
    }
}
