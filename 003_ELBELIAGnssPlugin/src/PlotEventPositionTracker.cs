using ELBELIA.Alta.Gnss;
using ELBELIA.Devices;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin;

/// <summary>
/// Keeps a plot's start and end positions and buffers the GNSS fixes received in between, so the
/// plot can be averaged.
/// </summary>
public class PlotEventPositionTracker : PlotPositionTracker
{
    //Use averaged calculations of high precision
    private readonly List<GnssPosition> _plotBuffer = [];
    private GnssPosition? _endPosition;
    private GnssPosition? _nextPlotStartPosition;

    //Starting position of the plot
    private GnssPosition? _startPosition;

    /// <summary>
    /// True means the current start has been consumed, so MarkPlotStart may overwrite it instead of
    /// queueing the next one.
    /// </summary>
    private bool _plotDataRetrieved = true;

    //Plot position value is in process transition. Use the next plot position instead of the current
    //calculated values.

    public PlotEventPositionTracker(IPlotCollector plotCollector, IGnssAttachment attachment,
        ILogger<PlotEventPositionTracker> logger) : base(plotCollector, attachment, logger)
    {
    }

    public override void AdvancePlot()
    {
        Logger.LogDebug("Advancing plot tracking. Start position [{StartPosition}] End Position [{EndPosition}].  Average count: {Count}",
            _startPosition, _endPosition, _plotBuffer.Count);
        // The buffer lock also guards the start fields that MarkPlotStart reads and writes.
        lock (_plotBuffer)
        {
            //Clear the data buffer before plot starts
            _plotBuffer.Clear();
            _plotDataRetrieved = true;

            // A start queued while the previous plot was still open becomes this plot's start, so
            // it is not lost.
            if (_nextPlotStartPosition != null)
            {
                Logger.LogInformation("Start plot data {StartPosition} retrieved. Updating to queued start plot position {NextStartPosition}",
                    _startPosition, _nextPlotStartPosition);


                //Position data already exists (2+ plots away from already recorded data)
                _startPosition = _nextPlotStartPosition;
                _nextPlotStartPosition = null;
                _plotDataRetrieved = false;
            }
            else
            {
                _startPosition = null;
            }
        }

        _endPosition = null;
    }

    public override void OnCycleStarting(int observer, int cycle, int completedCycles, bool flush)
    {
        //Start cycle event comes after plot end for plot before. 
        //On cycle start if there is currently no start position mark it. 
        if (_startPosition == null) MarkPlotStart();
    }

    // ReSharper disable once UnusedParameter.Global
    public override void OnPlotEnding(int observer, int currentCycle, int completedCycles)
    {
        //Plot data has finished marked it as such (position data may come afterwards)
        base.OnPlotEnding(observer, currentCycle, completedCycles);

        //It's important to get the latest position before plot events sent for enter/exit

        _endPosition = Attachment.FieldObserver?.InterpolatedPosition ?? Attachment.GnssModule.Position;

        Logger.LogDebug("Marking plot end {0}", _endPosition);
    }

    public override void OnPlotStarting(int observer, int currentCycle, int cyclesCompleted)
    {
        MarkPlotStart();
    }

    protected override GnssPosition GetAveragedPosition()
    {
        //Average of all positions through plot
        //Throttling inherent as AVGXYZ based on distance
        List<GnssPosition> list;
        lock (_plotBuffer)
        {
            list = new List<GnssPosition>(_plotBuffer);
        }

        if (list.Count > 0)
        {
            return GnssPosition.Average(list, true);
        }

        Logger.LogWarning("No positions available to average for plot");

        //No position data found in between so us start and end positions
        if (_startPosition != null) list.Add(_startPosition);
        if (_endPosition != null) list.Add(_endPosition);

        return GnssPosition.Average(list, true);
    }

    protected override GnssPosition? GetEndPosition()
    {
        if (_endPosition == null)
        {
            Logger.LogWarning("End position is empty.  Plot buffer length {0}", _plotBuffer.Count);
        }

        lock (_plotBuffer)
        {
            // When no end was marked, the last buffered fix becomes the end and is cached for
            // later calls.
            return _endPosition ??= _plotBuffer.LastOrDefault();
        }
    }

    protected override GnssPosition? GetStartPosition()
    {
        if (_startPosition == null)
        {
            Logger.LogWarning("Start position is empty.  Plot buffer length {0}", _plotBuffer.Count);
        }

        // Unlike the end, a fallback start is not cached.
        return _startPosition ?? _plotBuffer.FirstOrDefault();
    }

    /// <summary>
    /// Clears all state and marks data as retrieved, so the next MarkPlotStart sets the start
    /// directly.
    /// </summary>
    protected override void OnReset()
    {
        _plotDataRetrieved = true;
        _nextPlotStartPosition = null;
        _startPosition = null;
        _endPosition = null;
        _plotBuffer.Clear();
    }

    protected override void OnStart()
    {
        //Listen to the plot manager to find out when the cycle has finished so we can capture the end position
        PlotCollector.CycleCompleted += WhenCycleCompletes;
        // OnStop unsubscribes exactly these two handlers; keep the two lists in step.
        Attachment.GnssModule.GnssPositionReceived += WhenPositionReceived;
    }

    protected override void OnStop()
    {
        PlotCollector.CycleCompleted -= WhenCycleCompletes;
        Attachment.GnssModule.GnssPositionReceived -= WhenPositionReceived;
    }

    /// <summary>
    /// Record the current alta plot position as the start of plot.  This occurs either at the start
    /// of the plot (first cycle x number of observers) or in the middle of the plot (with more than 1 observer)
    /// always during the plot start event
    /// </summary>
    private void MarkPlotStart()
    {
        var newPosition = Attachment.FieldObserver?.InterpolatedPosition ?? Attachment.GnssModule.Position;

        //Don't want to lose data if race condition occurs where
        //multiple plot observers no data was taken and and plot end/start attempt to mark
        //the same position as start of plot.  Need to check for this and 
        //only update position if no data was captured.
        lock (_plotBuffer)
        {
            // The start is replaced only when the old one was consumed or never set. Otherwise the
            // new position is queued for the next plot so an unread start is kept.
            if (_plotDataRetrieved || _startPosition == null)
            {
                //Data has already been retrieved from previous start/end for plot {plotCount}.
                //If so can safely replace the position from this current attempt.
                if (_startPosition != null)
                {
                    Logger.LogInformation("Updating plot start position to {0} from {1}",
                        newPosition, _startPosition);
                }

                _startPosition = newPosition;

                //Clear start for next plot as this start position is used
                _nextPlotStartPosition = null;
                _plotDataRetrieved = false;
            }
            else
            {
                if (_nextPlotStartPosition != null)
                {
                    //Race condition, two plots are currently starting at the same time.  Use the first position
                    //for next plot found when no data is retrieved by next plot
                    Logger.LogWarning("A previously queued plot start location ({NextStartPosition}) existed when new location ({NewPosition}) was recieved", _nextPlotStartPosition, newPosition);
                }
                // Only one start can be queued, so a later start overwrites an earlier one after
                // the warning.
                _nextPlotStartPosition = newPosition;
                Logger.LogInformation("Queuing plot starting location");
            }
        }
        Logger.LogDebug("Marking plot start. Existing: {StartPosition} Current: {NewPosition}  Next: {NextStartPosition}", _startPosition, newPosition,_nextPlotStartPosition);
    }

    private void WhenCycleCompletes(object? sender, CollectionEventArgs e)
    {
        //This is the end point of the cycle.  There are x observers all with cycles. Each time a cycle with new positioning data 
        //is found, replace the EndPosition (a closer approximation of where the end position KNOWN to be (latest position)
        var newPosition = Attachment.FieldObserver?.InterpolatedPosition ?? Attachment.GnssModule.Position;

        Logger.LogDebug("Cycle end position {EndPosition}. Observer {Observer} Cycle {Cycle}", _endPosition,
            e.Observer, e.CurrentCycle);

        if (_endPosition != null)
        {
            Logger.LogInformation("Repalcing plot end position. Was: {0} Now: {1}", _endPosition, newPosition);
        }

        // Each completed cycle moves the end forward, so the last cycle of any observer sets the
        // final end.
        _endPosition = newPosition;

        Logger.LogInformation("End cycle position {0}", _endPosition);
    }


    private void WhenPositionReceived(object? sender, GnssPositionReceivedEventArgs e)
    {
        //Only track positioning during plot unless external flush
        if (!PlotCollector.IsPlotInProgress && !PlotCollector.IsCycling) return;

        lock (_plotBuffer)
        {
            _plotBuffer.Add(e.Position);
        }
    }
}
