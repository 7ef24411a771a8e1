using Microsoft.Extensions.Logging;

namespace ELBELIA.Sprayer.Device;

public partial class SprayController
{
    /// <summary>
    ///   Aborts the plot being overlapped into (its booms could not all be turned on): its booms are turned off,
    ///   it is recorded as aborted and tripping is paused; the current plot is still finished.
    /// </summary>
    private void AbortNextPlot()
    {
        Logger.LogWarning("Aborting next plot {Plot}. The current plot {Current} will still be finished", _overlappedEntryPoint?.Item2, LastGpsPlotStarted);

        _overlapAborted = true;

        if (_overlappedEntryPoint.HasValue) {
            _abortedPlots.Add((_overlappedEntryPoint.Value.Item2, _navigator.CurrentPrimaryDirection));
        }

        // Booms the current plot also uses stay on until that plot ends.
        foreach (var boomNumber in _nextPlotTreatmentBooms.Where(b => !_currentPlotTreatmentBooms.Contains(b) && SprayerDevice.HasActiveBoom(b)).ToList()) {
            TurnOffActuatorFireAndForget(SprayerDevice.GetBoom(boomNumber));
        }

        _nextPlotTreatmentBooms.Clear();
        _nextTreatments = null;

        // As for a cycle abort, the pause is marked as made by the abort so that resuming keeps it.
        _wasLastPauseTriggeredByAbort = true;
        _resetAbortFlagOnPause = false;
        PauseSpray();
        _resetAbortFlagOnPause = true;

        RaiseNextPlotAborted();
    }
}
