namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// A list of plot events.
    /// </summary>
    public enum PlotEventType
    {
        /// <summary>
        /// Indicates that the tracked field is entered.
        /// </summary>
        FieldEntry,

        /// <summary>
        /// Indicates that the tracked field is exited.
        /// </summary>
        FieldExit,

        /// <summary>
        /// Indicates that a tracked unit is entered a plot.
        /// </summary>
        PlotEntry,

        /// <summary>
        /// Indicates that a tracked unit is existed a plot.
        /// </summary>
        PlotExit,

        /// <summary>
        /// Indicates that a tracked unit entered the trip area of a region.
        /// </summary>
        TripEntry,

        /// <summary>
        /// Indicates that a tracked unit left the trip area of a region.
        /// </summary>
        TripExit,
    }
}
