using ELBELIA.Alta.Gnss;

namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// Only the displayed dimensions change. Code that needs the tracked dimensions must read them
    /// from the field observer.
    /// </summary>
    public interface IDynamicObserverDevice
    {
        /// <summary>
        /// Updates the plot dimensions that are displayed 
        /// by this observer.
        /// 
        /// Does not alter the plot dimensions that are tracked by
        /// the <see cref="FieldObserver"/> device.
        /// </summary>
        void UpdatePlotDimension(PlotDimension plotDimension);
    }
}
