/*
 * Tracks whether a harvest is in progress: OnEnterHarvest sets the flag, OnExitHarvest clears it,
 * and the watcher adds no harvest buttons.
 */
using ELBELIA.Alta.Plugins;
using DorneBex.Core;

namespace ELBELIA.Sprayer;

[Injectable(InjectAs.Singleton)]
public class SprayerHarvestWatcher : IHarvestService
{
    /// <summary>
    /// The sensor diagnostics view provider reads this to decide whether a new view model gets its
    /// settings enabled.
    /// </summary>
    public bool IsInHarvest { get; private set; }

    public Task OnEnterHarvest(HarvestConfiguration harvestConfiguration)
    {
        IsInHarvest = true;
        return Task.CompletedTask;
    }

    public Task OnExitHarvest()
    {
        IsInHarvest = false;
        return Task.CompletedTask;
    }

    public IEnumerable<HarvestButton> HarvestButtons { get; } = Array.Empty<HarvestButton>();

    public void Dispose()
    {
    }
}
