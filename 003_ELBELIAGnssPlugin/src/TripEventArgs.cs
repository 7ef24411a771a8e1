/*
 * Extends the field-location event data with one read-only IsBoundary flag, fixed at construction
 * and passed alongside the position, plot, creator and attachment.
 */
using ELBELIA.Alta.Gnss;
using GARRINIX.Positioning;

namespace ELBELIA.Gnss.Plugin;

public class TripEventArgs : FieldLocationEventArgs
{
    public TripEventArgs(
        GnssPosition gnssPosition,
        SpatialPlot spatialPlot,
        FieldCreator fieldCreator,
        IGnssAttachment gnssAttachment,
        bool isBoundary
    ) : base(gnssPosition, spatialPlot, fieldCreator, gnssAttachment)
    {
        IsBoundary = isBoundary;
    } 

    public bool IsBoundary { get; }
}
