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
        Bottom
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
