/*
 * Decides which harvest setup screens to show for capturing an AB line from a harvest pass, and
 * supplies resume and configure steps that do no work. The capture screen is offered only when the
 * map storage holds no AB lines and the plot collector has a data source whose name mentions
 * weight. Otherwise an empty list is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Plugins;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin;

internal class HarvestABLineCaptureSetupProvider:IHarvestSetup
{
    public async Task<IReadOnlyList<IHarvestSetupViewProvider>> GetHarvestSetupScreens(IGeoMapStorage mapStorage, HarvestSetupPayload payload, IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
    {
        var hasLines = await mapStorage.HasABLines();
        // The name check is a case-sensitive substring match, so any source name containing
        // "Weight" counts.
        if(!hasLines && payload.PlotCollector.DataSources.Any(g=>g.Name.Contains("Weight")))
        {
            var viewProvider = new HarvestAbLineCaptureSetupViewProvider(payload, viewFactory, viewModelLocator);
            return new List<IHarvestSetupViewProvider> { viewProvider };
        }
        else
        {
            return Array.Empty<IHarvestSetupViewProvider>();
        }
    }

    public Task<HarvestResumeState> GetResumeState(IGeoMapStorage mapStorage, HarvestSetupPayload payload)
    {
        return Task.FromResult(new HarvestResumeState(true, string.Empty));
    }

    public Task ConfigureHarvest(IGeoMapStorage mapStorage, HarvestSetupPayload payload, Action<string> messageNotifier)
    {
        return Task.CompletedTask;
    }
}
