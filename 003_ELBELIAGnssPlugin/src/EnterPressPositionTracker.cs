/*
 * Records the GNSS positions received between operator Enter presses and turns each interval into
 * a plot made of a start, an averaged middle and an end position. OnStart subscribes to position
 * events and captures the start, and each received position is added to a buffer. HandleEnterPress
 * averages the buffer, captures the end, queues the plot and makes that end the next start. The
 * Get*Position overrides report the oldest queued plot while one exists and the live values
 * otherwise, and AdvancePlot removes that oldest plot.
 */
using GARRINIX.Devices;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// PositionTracker implementation that calculates ACTUAL Lat/Long based on Enter Press.
    /// This means that when the Enter Press event happens, the tracker freezes the plot start and end points
    /// at the first and last position received.
    /// </summary>
    public class EnterPressPositionTracker : PlotPositionTracker
    {
        public EnterPressPositionTracker(ELBELIA.Devices.IPlotCollector plotCollector, IGnssAttachment attachment, ILogger<EnterPressPositionTracker> logger)
            : base(plotCollector, attachment, logger)
        {
        }
        /// <summary>
        /// Holds the end of the latest plot; it is set by an Enter press or by OnStop, and reset
        /// sets it to null.
        /// </summary>
        private GnssPosition _endPosition;
        private GnssPosition _startPosition;

        /// <summary>
        /// Each entry is (start, averaged, end), and the getters read them as Item1, Item2 and
        /// Item3 in that order.
        /// </summary>
        private readonly Queue<Tuple<GnssPosition, GnssPosition, GnssPosition>> _completedPlots = new();

        private readonly List<GnssPosition> _plotBuffer = new();

        public override void AdvancePlot()
        {
            // Only the oldest plot is removed; if any still remain afterwards, the warning shows
            // that at most one queued plot is expected.
            if (_completedPlots.Count > 0)
            {
                var lastPlot = _completedPlots.Dequeue();
                Logger.LogDebug("Advanced plot and dequeued {0}", lastPlot);

                if (_completedPlots.Count > 0)
                {
                    Logger.LogWarning("The Enter Press position tracker has more completed plots than expected");
                }
            }
            else
            {
                Logger.LogWarning("No plots to dequeue on Enter Press Position tracker");
            }

        }

        public void HandleEnterPress()
        {
            lock (_plotBuffer)
            {
                // The average is taken before the buffer is cleared, so it covers only positions
                // received since the last Enter press or start.
                var averagedPosition = GnssPosition.Average(_plotBuffer, true);
                // The interpolated position is preferred, and the module's raw position is used
                // when it is null.
                _endPosition = ((IGnssPlugin)Attachment).FieldObserver.InterpolatedPosition ?? ((IGnssPlugin)Attachment).GnssModule.Position;
                _completedPlots.Enqueue(new (_startPosition, averagedPosition, _endPosition));

                // Chains the plots so that each new plot begins exactly where the previous one
                // ended.
                _startPosition = _endPosition;
                _plotBuffer.Clear();
            }

            Logger.LogInformation("Enter press received at {0}", _endPosition);
        }

        protected override GnssPosition GetAveragedPosition()
        {
            // While a completed plot is waiting, its frozen values take precedence over the live
            // buffer.
            if (_completedPlots.Count > 0)
            {
                var peek = _completedPlots.Peek();
                return peek.Item2;
            }

            lock (_plotBuffer)
            {
                return GnssPosition.Average(_plotBuffer, true);
            }
        }

        protected override GnssPosition GetEndPosition()
        {
            if (_completedPlots.Count > 0)
            {
                var peek = _completedPlots.Peek();
                return peek.Item3;
            }

            // With no queued plot this is null until the first Enter press or OnStop, and again
            // after a reset.
            return _endPosition;
        }

        protected override GnssPosition GetStartPosition()
        {
            if (_completedPlots.Count > 0)
            {
                var peek = _completedPlots.Peek();
                return peek.Item1;
            }

            return _startPosition;
        }

        protected override void OnReset()
        {
            lock (_plotBuffer)
            {
                _plotBuffer.Clear();
                // The completed-plot queue is left untouched, so plots frozen before the reset are
                // still reported and dequeued.
                _startPosition = null;
                _endPosition = null;
            }
        }

        protected override void OnStart()
        {
            ((IGnssPlugin)Attachment).GnssModule.GnssPositionReceived += WhenPositionChanges;
            // The start uses the same preference as the Enter press: the interpolated position
            // first, then the raw module position.
            _startPosition = ((IGnssPlugin)Attachment).FieldObserver.InterpolatedPosition ?? ((IGnssPlugin)Attachment).GnssModule.Position;
            Logger.LogInformation("Starting enter press position tracking at {0}", _startPosition);
        }

        protected override void OnStop()
        {
            ((IGnssPlugin)Attachment).GnssModule.GnssPositionReceived -= WhenPositionChanges;
            // Captures a final end position but does not queue a plot; only HandleEnterPress does
            // that.
            _endPosition = ((IGnssPlugin)Attachment).FieldObserver.InterpolatedPosition ?? ((IGnssPlugin)Attachment).GnssModule.Position;
        }

        private void WhenPositionChanges(object sender, GnssPositionReceivedEventArgs e)
        {
            lock (_plotBuffer)
            {
                _plotBuffer.Add(e.Position);
            }
        }
    }
}
