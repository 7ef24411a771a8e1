using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin;

/// <summary>
/// Shifts plot and field events earlier by fixed offsets and suppresses repeats, so each listener
/// sees one entry and one exit per plot or field.
/// </summary>
public class OffsetFieldEvents
{
    private readonly ILogger _logger;

    public OffsetFieldEvents(
        FieldObserver fieldObserver,
        TimeSpan entryOffset,
        TimeSpan exitOffset,
        ILogger<OffsetFieldEvents> logger,
        string? offsetName = null)
    {
        EntryOffset = entryOffset;
        ExitOffset = exitOffset;
        // With no name given, the offsets form the log label, e.g. "Offset events: 0:00:01.5 -
        // 0:00:02" for 1.5 s entry and 2 s exit.
        OffsetName = offsetName ?? $"Offset events: {entryOffset:g} - {exitOffset:g}";
        FieldObserver = fieldObserver ?? throw new ArgumentNullException(nameof(fieldObserver));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public SpatialPlot? CurrentPlot { get; private set; }

    public FieldRegion? CurrentRegion { get; private set; }

    public event EventHandler<FieldLocationEventArgs>? EarlyFieldEntered;

    public event EventHandler<FieldLocationEventArgs>? EarlyFieldExited;

    public event EventHandler<PlotEventArgs>? EarlyPlotEntered;

    public event EventHandler<PlotEventArgs>? EarlyPlotExited;

    public TimeSpan EntryOffset { get; }

    public TimeSpan ExitOffset { get; }

    public FieldObserver FieldObserver { get; }

    public FieldRegion? LastFieldEntered { get; private set; }

    public FieldRegion? LastFieldExited { get; private set; }

    public PlotPosition? LastPlotEntered => LastPlotEntry.position;

    /// <summary>
    /// Entry and exit are kept with their edge, because one plot can be crossed on either edge and
    /// the signal methods compare both.
    /// </summary>
    public (SpatialPlot? position, Edge edge) LastPlotEntry { get; private set; }

    public PlotEventArgs? LastPlotEventArgs { get; private set; }

    public (SpatialPlot? position, Edge edge) LastPlotExit { get; private set; }

    public PlotPosition? LastPlotExited => LastPlotExit.position;

    public PlotEventType? LastSignaledEvent { get; private set; }

    public string OffsetName { get; }

    /// <summary>
    /// Returns a copy moved earlier by the matching offset, or null when the plot is the one
    /// already entered or exited; the caller's event is left unchanged.
    /// </summary>
    public ProjectedPlotEvent? ProjectOffset(ProjectedPlotEvent projectedEvent)
    {
        //Create a new instance as we are about to start tinkering with their times
        var newEvent = new ProjectedPlotEvent(projectedEvent.DueTime, projectedEvent.Edge, projectedEvent.EventType,
            projectedEvent.Line, projectedEvent.Plot, projectedEvent.ProjectedCrossTrackError,
            projectedEvent.ProjectedPosition, this);

        switch (projectedEvent.EventType)
        {
            case PlotEventType.PlotEntry:
                //Handle special case for enter/exit of starting plot
                if (projectedEvent.Plot.Range == LastPlotEntered?.Range &&
                    projectedEvent.Plot.Row == LastPlotEntered?.Row)
                {
                    //We are entering the plot we last entered. 
                    return null;
                }

                // DueTime is in timer-provider (Stopwatch) ticks, so the offset is converted with the Stopwatch
                // frequency (a 500 ms offset is Frequency / 2 ticks), not taken as TimeSpan ticks.
                newEvent.DueTime -= ToStopwatchTicks(EntryOffset);
                break;

            case PlotEventType.PlotExit:
                //Handle special case for enter/exit of first plot
                if (projectedEvent.Plot.Range == LastPlotExited?.Range && projectedEvent.Plot.Row == LastPlotExited?.Row)
                {
                    //We are exiting the plot we last exited. 
                    return null;
                }

                newEvent.DueTime -= ToStopwatchTicks(ExitOffset);
                break;

            case PlotEventType.FieldEntry:
                newEvent.DueTime -= ToStopwatchTicks(EntryOffset);
                break;

            case PlotEventType.FieldExit:
                newEvent.DueTime -= ToStopwatchTicks(ExitOffset);
                break;
            default:
                // Any event type other than the four handled here is rejected rather than passed
                // on without an offset.
                throw new ArgumentOutOfRangeException();
        }

        return newEvent;
    }

    private static long ToStopwatchTicks(TimeSpan offset) => (long)(offset.TotalSeconds * System.Diagnostics.Stopwatch.Frequency);

    public bool SignalEarlyFieldEntered(FieldLocationEventArgs args)
    {
        _logger.LogDebug("{0} FIELD ENTER Plot: {1} Offset: {2}ms PreviousEvent: {3}", OffsetName, args.CurrentPlot,
            EntryOffset.TotalMilliseconds, LastSignaledEvent);

        // Only a field entry directly after another field entry is dropped; a plot event in
        // between lets a second field entry through.
        if (LastSignaledEvent == PlotEventType.FieldEntry)
        {
            _logger.LogDebug("Suppressing duplicate {0} field entry", OffsetName);
            return false;
        }

        //Check that we are not already in the projected field this can happen when offsetting the event
        //to be called early.  This can cause multiple FieldEnter events back 2 back
        var fieldRegion = FieldObserver.GetProjectedRegion();

        // A null region never counts as redundant, so entry is still signalled when the observer
        // cannot project a region.
        if (fieldRegion == CurrentRegion && fieldRegion != null)
        {
            _logger.LogDebug("Suppressing redundant {0} field entry", OffsetName);
            return false;
        }

        // Both fields take the projected region, which may be null.
        CurrentRegion = LastFieldEntered = fieldRegion;
        LastSignaledEvent = PlotEventType.FieldEntry;

        EarlyFieldEntered?.Invoke(this, args);
        return true;
    }

    public bool SignalEarlyFieldExited(FieldLocationEventArgs args)
    {
        _logger.LogDebug("{0} FIELD EXIT\t Plot: {1} Offset: {2}ms PreviousEvent: {3}", OffsetName, args.PreviousPlot,
            ExitOffset.TotalMilliseconds, LastSignaledEvent);

        if (LastSignaledEvent == PlotEventType.FieldExit)
        {
            _logger.LogDebug("Suppressing {0} field exit", OffsetName);
            return false;
        }

        // This only logs; the exit is still signalled and the state is cleared.
        if (CurrentRegion == null)
        {
            _logger.LogWarning("Field region was not entered when exit event triggered");
        }

        CurrentRegion = null;
        // Leaving the field also ends any plot in progress, so no later exit is expected for that
        // plot.
        CurrentPlot = null;
        LastFieldExited = FieldObserver.GetProjectedRegion();
        LastSignaledEvent = PlotEventType.FieldExit;

        EarlyFieldExited?.Invoke(this, args);
        return true;
    }

    /// <summary>
    /// Signal that an early plot enter event is going to occur offset from actual
    /// plot enter event.  Only not signalled if event is a duplicate (same plot as before)
    /// </summary>
    /// <param name="args">Event arguments for early event</param>
    /// <returns>True if event was signalled, False event is a duplicate</returns>
    public bool SignalEarlyPlotEntered(PlotEventArgs args)
    {
        // The event is skipped only when the plot, the edge and the current plot all match. The
        // same plot entered on the other edge is signalled again.
        if (LastPlotEntered == args.CurrentPlot && LastPlotEntry.edge == args.Edge && CurrentPlot == args.CurrentPlot)
        {
            _logger.LogDebug("{0} entry to {1} was handled previously. Skipping event", OffsetName, CurrentPlot);
            return false;
        }

        // Two entries in a row mean an exit was missed. The new entry is dropped only when it is
        // in the same range as the last entry.
        if (LastSignaledEvent == PlotEventType.PlotEntry)
        {
            _logger.LogWarning("Last signaled event was an entry to {0} {1} now signaling an enter to {2} {3}",
                LastPlotEntered, LastPlotEventArgs?.Edge, args.CurrentPlot, args.Edge);

            //We have found a discrepancy between enter/exit plot events.  Detect enterings the same
            //row we are currently in.
            if (LastPlotEntered?.Range == args.CurrentPlot?.Range)
            {
                _logger.LogWarning("Skipping entering the same range {0} before exiting {1}", args.CurrentPlot,
                    LastPlotEntered);
                return false;
            }
        }

        _logger.LogInformation("Signalling {0} plot ENTER {1} {2} PreviousEvent: {3} {4}", OffsetName, args.CurrentPlot,
            args.Edge, LastSignaledEvent, LastPlotEventArgs?.CurrentPlot ?? LastPlotEventArgs?.PreviousPlot);
        // State is updated before listeners run, so a handler that signals again sees this entry
        // as the last event.
        CurrentPlot = args.CurrentPlot;
        LastPlotEntry = (args.CurrentPlot, args.Edge);
        LastSignaledEvent = PlotEventType.PlotEntry;
        LastPlotEventArgs = args;

        EarlyPlotEntered?.Invoke(this, args);
        return true;
    }

    /// <summary>
    /// Signal that an early plot xit event is going to occur offset from actual
    /// plot exit event.  Only not signalled if event is a duplicate (same plot as before)
    /// </summary>
    /// <param name="args">Event arguments for early event</param>
    /// <returns>True if event was signalled, False event is a duplicate</returns>
    public bool SignalEarlyPlotExited(PlotEventArgs args)
    {
        // A repeat exit needs the same previous plot and the same edge. Compare this with entry,
        // which also checks the current plot.
        if (LastPlotExited == args.PreviousPlot && LastPlotExit.edge == args.Edge)
        {
            _logger.LogDebug("{0} exit from {1} {2} matched the last signaled exit. Suppressing event", OffsetName,
                args.PreviousPlot, args.Edge);
            return false;
        }

        if (LastSignaledEvent == PlotEventType.PlotExit)
        {
            _logger.LogWarning("Last signaled event was an exit from {0} {1} now signaling an exit from {2} {3}",
                LastPlotExited, LastPlotEventArgs?.Edge, args.CurrentPlot, args.Edge);
        }

        // An exit with no current plot only logs and is still signalled, so an entry missed after
        // a field exit does not block the exit.
        if (CurrentPlot == null)
        {
            _logger.LogWarning("Exited plot {0} but plot was not entered previously", args.PreviousPlot);
        }
        else if (CurrentPlot.Range != args.PreviousPlot?.Range && CurrentPlot.Range != args.CurrentPlot?.Range)
        {
            _logger.LogWarning("Not currently in the plot we say we are exiting. Current: {0} Exiting: {1}. Suppressing event",
                CurrentPlot, args.PreviousPlot);

            return false;
        }

        _logger.LogInformation("Signalling {0} plot EXIT {1} {2} PreviousEvent: {3}  {4}", OffsetName, args.PreviousPlot,
            args.Edge, LastSignaledEvent, LastPlotEventArgs?.CurrentPlot ?? LastPlotEventArgs?.PreviousPlot);

        CurrentPlot = null;
        LastPlotExit = (args.PreviousPlot, args.Edge);
        LastSignaledEvent = PlotEventType.PlotExit;
        LastPlotEventArgs = args;

        EarlyPlotExited?.Invoke(this, args);
        return true;
    }
}
