/*
 * Positional record holding previous and current plots, an optional direction and a skip flag.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;

namespace ELBELIA.Sprayer.Device.Sensors;
public record BoomPosition(PlotPosition PreviousPlot, PlotPosition CurrentPlot,
    NavigationDirection? NavigationDirection, bool SkipCurrentPlot);
