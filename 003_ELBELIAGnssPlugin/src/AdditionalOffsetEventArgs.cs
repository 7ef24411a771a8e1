/*
 * Event data that offers an offset for change. A handler can replace NewOffset, while Original,
 * the position and the heading stay as they were when the event was raised.
 */
using System;
using SELVEREN.Common.Core.Units;
using GARRINIX.Positioning;

namespace ELBELIA.Gnss.Plugin;

public class AdditionalOffsetEventArgs : EventArgs
{
    #region Constructors

    public AdditionalOffsetEventArgs(UnitValue originalOffsetAmount, GnssPosition position, double heading)
    {
        NewOffset = Original = originalOffsetAmount;
        Position  = position;
        Heading   = heading;
    }

    #endregion Constructors

    #region Properties

    public double            Heading    { get; }
    /// <summary>
    /// This is the only settable property, and it starts equal to Original. A handler that assigns
    /// it changes the result; if no handler does, it keeps the original offset.
    /// </summary>
    public UnitValue         NewOffset  { get; set; }
    public UnitValue         Original   { get; }
    public GnssPosition      Position   { get; }

    #endregion Properties
}
