using System;

namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// Represents the stakced plots configuration in a plot file.
    /// Stacked plot designs are used when the same plot is harvested multiple times in a single pass.
    /// </summary>
    public struct StackedPlotInfo : IStackedPlotInfoProvider
    {
        /// <summary>
        /// Compares the flag, the count and the alley length exactly, so two values match only when
        /// all three do.
        /// </summary>
        public bool Equals(StackedPlotInfo other) =>
            HasStackedPlots == other.HasStackedPlots && PlotsPerStack == other.PlotsPerStack && StackAlleyLength.Equals(other.StackAlleyLength);

        public override bool Equals(object obj) => obj is StackedPlotInfo other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the same three members that Equals compares, so equal values always
                // give equal hash codes.
                var hashCode = HasStackedPlots.GetHashCode();
                hashCode = (hashCode * 397) ^ PlotsPerStack;
                hashCode = (hashCode * 397) ^ StackAlleyLength.GetHashCode();
                return hashCode;
            }
        }

        /// <param name="hasStackedPlots">A boolean indicating if the plot file has stacked plots.</param>
        /// <param name="plotsPerStack">The number of plots in each stack.</param>
        /// <param name="stackAlleyLength">The length of the alley between different stacks.</param>
        public StackedPlotInfo(bool hasStackedPlots, int plotsPerStack, double stackAlleyLength)
        {
            HasStackedPlots = hasStackedPlots;
            PlotsPerStack = plotsPerStack;
            StackAlleyLength = stackAlleyLength;
        }

        /// <summary>
        /// True if this plot design uses stacked plots, false otherwise.
        /// Stacked plots are used when the same plots will be harvested multiple times within the same pass.
        /// </summary>
        public bool HasStackedPlots { get; }

        /// <summary>
        /// The number of plots in each stack.
        /// </summary>
        public int PlotsPerStack { get; }

        /// <summary>
        /// The length of the alley between different stacks.
        /// </summary>
        public double StackAlleyLength { get; }
    }
}
