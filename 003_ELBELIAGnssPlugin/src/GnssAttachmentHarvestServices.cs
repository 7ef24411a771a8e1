/*
 * Provides harvest-mode hooks for the GNSS attachment: buttons are created lazily and cached, and
 * leaving harvest disposes them and asks the attachment to clean up its plot trackers.
 */
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage.Map;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Gnss.Plugin
{
    public class GnssAttachmentHarvestServices : IHarvestService
    {
        private readonly GnssAttachment _attachment;
        private IEnumerable<HarvestButton> _harvestButtons;

        public GnssAttachmentHarvestServices(GnssAttachment attachment)
        {
            _attachment = attachment;
        }

        /// <summary>
        /// The ??= caches the first result; once Dispose clears the field, the next read builds the
        /// buttons again.
        /// </summary>
        public IEnumerable<HarvestButton> HarvestButtons => _harvestButtons ??= CreateButtons();
        public Task OnEnterHarvest(HarvestConfiguration harvestConfiguration)
        {
            
            return Task.CompletedTask;
        }

        public Task OnExitHarvest()
        {
            // Exit reuses Dispose, and the service stays usable for a later harvest session.
            Dispose();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            if (_harvestButtons != null)
            {
                foreach (HarvestButton b in _harvestButtons)
                {
                    b.Dispose();
                }

                _harvestButtons = null;
            }

            // Runs even when no buttons were ever created.
            _attachment.CleanupPlotTrackers();
        }

        private IEnumerable<HarvestButton> CreateButtons()
        {
            return System.Array.Empty<HarvestButton>();
        }
    }
}
