/*
 * Copies the three stacked-plot values from any IStackedPlotInfoProvider into a new
 * StackedPlotInfo with read-only properties.
 */
namespace ELBELIA.Gnss.Plugin
{
    public static class StackedPlotExtensions
    {
        public static StackedPlotInfo GetStackedPlotInfo(this IStackedPlotInfoProvider provider)
        {
            return new StackedPlotInfo(provider.HasStackedPlots, provider.PlotsPerStack, provider.StackAlleyLength);
        }
    }
}
