namespace GARRINIX.Nmea
{
    /// <summary>
    ///     An object containing the range residuals and estimated position errors (Hemisphere).
    /// </summary>
    /// <example>
    ///     <code language="text" title="Example RRE sentence">
    /// $GPRRE,3,05,-0.5,12,0.3,25,0.2,1.4,2.7*cc
    ///                 Message ID $GPRRE
    ///                 Number of satellites used
    ///                 PRN and range residual (m) of each satellite used
    ///                 Horizontal position error estimate (m)
    ///                 Vertical position error estimate (m)
    ///                 checksum
    /// </code>
    /// </example>
    public sealed class NmeaStringRre : NmeaString
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="talker">The talker value of the NMEA string.</param>
        /// <param name="message">The message value of the NMEA string.</param>
        /// <param name="data">The data for the NMEA string.</param>
        /// <param name="checksum">The expected checksum for the NMEA string.</param>
        public NmeaStringRre(string talker, string message, string data, int checksum)
            : base(talker, message, data, checksum)
        {
        }

        /// <summary>
        ///     Gets the horizontal position error estimate in metres.
        /// </summary>
        public double? HorizontalErrorEstimate { get; private set; }

        /// <summary>
        ///     Gets the vertical position error estimate in metres.
        /// </summary>
        public double? VerticalErrorEstimate { get; private set; }

        /// <summary>
        ///     Parses a NMEA message string.
        /// </summary>
        /// <param name="data">An array of strings containing the comma-parsed NMEA string.</param>
        protected override void ParseData(string[] data)
        {
            // The residual pairs vary in number with the satellites used, so the two estimates are
            // read from the end. With fewer than two fields the index is out of range and gives null.
            HorizontalErrorEstimate = GetFieldValue(data, data.Length - 2, GetDouble);
            VerticalErrorEstimate = GetFieldValue(data, data.Length - 1, GetDouble);
        }
    }
}
