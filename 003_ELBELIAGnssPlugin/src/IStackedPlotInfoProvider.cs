namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// Sides of a rectangular area.
    /// </summary>
    public enum Edge
    {
        Left,
        Right,
        Top,
        Bottom,

        /// <summary>
        /// No single edge: an event placed at the middle of a plot.
        /// </summary>
        Center,

        /// <summary>
        /// Every edge at once.
        /// </summary>
        All,

        /// <summary>
        /// The long sides of a plot, across which a vehicle drifts rather than drives: the same
        /// edges as Left and Right.
        /// </summary>
        SideA = Left,

        SideB = Right
    }

    /// <summary>
    /// Tells whether plots are grouped in stacks and how they are laid out.
    /// </summary>
    public interface IStackedPlotInfoProvider
    {
        bool HasStackedPlots { get; }
        int PlotsPerStack { get; }
        double StackAlleyLength { get; }
    }
}
