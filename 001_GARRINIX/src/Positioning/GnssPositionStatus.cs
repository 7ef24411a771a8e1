namespace GARRINIX.Positioning
{
    /// <summary>
    /// Values are explicit, so reordering members keeps stored and compared numbers unchanged; an
    /// uninitialised status reads as Disabled, not Unknown.
    /// </summary>
    public enum GnssPositionStatus
    {
        /// <summary>
        /// The GNSS interface is disabled
        /// </summary>
        Disabled = 0,

        /// <summary>
        /// There is a position fix available
        /// </summary>
        Ready = 1,

        /// <summary>
        /// The GNSS interface is initializing
        /// </summary>
        Initializing = 2,

        /// <summary>
        /// Connected to GPS, but not receving position data
        /// </summary>
        NoData = 3,

        /// <summary>
        /// Device status is unknown
        /// </summary>
        Unknown = 4,
    }
}
