/*
 * Holds one predicted plot event: when it is due, which edge and event type, the field line and
 * plot it belongs to, the projected cross-track error and position, and optional offset events.
 * DueTime, ProjectedPosition and OffsetEvents can be reassigned after construction, while the
 * other members keep their constructor values.
 */
using GARRINIX;
using GARRINIX.Positioning;
using System;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;

namespace ELBELIA.Gnss.Plugin
{
    public class ProjectedPlotEvent
    {
        public ProjectedPlotEvent(
            long dueTime,
            Edge edge,
            PlotEventType eventType,
            FieldLine line,
            PlotPosition plot,
            double projectedCrossTrackError,
            GnssPosition projectedPosition,
            OffsetFieldEvents? offsetEvents = default)
        {
            DueTime = dueTime;
            Edge = edge;
            EventType = eventType;
            Line = line;
            Plot = plot;
            ProjectedCrossTrackError = projectedCrossTrackError;
            ProjectedPosition = projectedPosition;
            OffsetEvents = offsetEvents;
        }

        public long DueTime { get; set; }
        public Edge Edge { get; }
        public PlotEventType EventType { get; }
        public FieldLine Line { get; }
        public OffsetFieldEvents? OffsetEvents { get; set; } // Only null if the offset name and value aren't specified in the <see cref="OffsetFieldLine.PropertyValues"/> property set.
        public PlotPosition Plot { get; }
        public double ProjectedCrossTrackError { get; }
        public GnssPosition ProjectedPosition { get; set; }

        public override string ToString()
        {
            // When OffsetEvents or its name is null the text starts with a space, which TrimStart
            // removes so the string begins with the plot.
            return $"{OffsetEvents?.OffsetName} {Plot} {Edge} {EventType}".TrimStart();
        }
    }
}
