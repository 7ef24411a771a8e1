/*
 * Immutable event data for a captured A point: the GNSS position and an optional plot position,
 * both fixed by the constructor.
 */
using ELBELIA.Alta.Map;
using GARRINIX.Positioning;

namespace ELBELIA.Gnss.Plugin;

public class APointCapturedEventArgs
{
    #region Constructors

    public APointCapturedEventArgs(PlotPosition? aPlot, GnssPosition aPoint)
    {
        APlot  = aPlot;
        APoint = aPoint;
    }

    #endregion Constructors

    #region Properties

    public PlotPosition?    APlot  { get; }
    public GnssPosition? APoint { get; }

    #endregion Properties
}
