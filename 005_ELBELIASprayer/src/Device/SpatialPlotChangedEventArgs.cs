/*
 * Carries the spatial plots before and after a change; either may be null.
 */
using System;
using ELBELIA.Gnss.Plugin;
using ELBELIA.Alta.Gnss;

namespace ELBELIA.Sprayer.Device;

public class SpatialPlotChangedEventArgs(SpatialPlot? previous, SpatialPlot? nextPlot) : EventArgs
{
    public SpatialPlot? Next { get; } = nextPlot;
    public SpatialPlot? Previous { get; } = previous;
}
