/*
 * Extends field location event arguments with the edge crossed and the plot event type; one
 * constructor takes only the current plot, the other also the previous and next plots. Equality
 * for de-duplication compares current plot and edge.
 */
using ELBELIA.Alta.Gnss;
using GARRINIX.Positioning;

namespace ELBELIA.Gnss.Plugin;

public class PlotEventArgs : FieldLocationEventArgs
{
    public PlotEventArgs(
        GnssPosition location,
        SpatialPlot? currentPlot,
        FieldCreator? fieldCreator,
        IGnssAttachment? gnssAttachment,
        Edge edge,
        PlotEventType type)
        : base(location, currentPlot, fieldCreator, gnssAttachment)
    {
        Edge = edge;
        Type = type;
    }

    public PlotEventArgs(
        GnssPosition location,
        SpatialPlot? previousPlot,
        SpatialPlot? currentPlot,
        SpatialPlot? nextPlot,
        FieldCreator? fieldCreator,
        IGnssAttachment? gnssAttachment,
        Edge edge,
        PlotEventType type)
        : base(location, previousPlot, currentPlot, nextPlot, fieldCreator, gnssAttachment)
    {
        Edge = edge;
        Type = type;
    }

    public Edge Edge { get; }

    public PlotEventType Type { get; }

    public bool IsSameEvent(PlotEventArgs? args)
    {
        // A null argument never matches; Type is not compared, so an entry and an exit with the
        // same current plot and edge count as the same event.
        if (args == null) return false;
        return args.CurrentPlot == CurrentPlot && args.Edge == Edge;
    }

    public override string ToString()
    {
        // For exits the plot being left is PreviousPlot, so it is shown first with CurrentPlot as
        // fallback; other types prefer CurrentPlot.
        return Type == PlotEventType.PlotExit
            ? $"{Type} {PreviousPlot ?? CurrentPlot} {Edge}"
            : $"{Type} {CurrentPlot ?? PreviousPlot} {Edge}";
    }
}
