namespace GARRINIX.Nmea
{
    /// <summary>
    ///     An object containing the course and speed over ground.
    /// </summary>
    /// <example>
    ///     <code language="text" title="Example VTG sentence">
    /// $GPVTG,054.7,T,034.4,M,005.5,N,010.2,K*48
    ///                 Message ID $GPVTG
    ///                 True course over ground in degrees
    ///                 T = true
    ///                 Magnetic course over ground in degrees
    ///                 M = magnetic
    ///                 Speed over ground in knots
    ///                 N = knots
    ///                 Speed over ground in kilometres per hour
    ///                 K = kilometres per hour
    ///                 checksum
    /// </code>
    /// </example>
    public sealed class NmeaStringVtg : NmeaString
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="talker">The talker value of the NMEA string.</param>
        /// <param name="message">The message value of the NMEA string.</param>
        /// <param name="data">The data for the NMEA string.</param>
        /// <param name="checksum">The expected checksum for the NMEA string.</param>
        public NmeaStringVtg(string talker, string message, string data, int checksum)
            : base(talker, message, data, checksum)
        {
        }

        /// <summary>
        ///     Gets the magnetic course over ground in degrees.
        /// </summary>
        public double? MagneticCourse { get; private set; }

        /// <summary>
        ///     Gets the speed over ground in kilometres per hour.
        /// </summary>
        public double? MetricSpeed { get; private set; }

        /// <summary>
        ///     Gets the true course over ground in degrees.
        /// </summary>
        public double? TrueCourse { get; private set; }

        /// <summary>
        ///     Parses a NMEA message string.
        /// </summary>
        /// <param name="data">An array of strings containing the comma-parsed NMEA string.</param>
        protected override void ParseData(string[] data)
        {
            // Values sit at the even indexes and their unit letters (T, M, N, K) at the odd ones.
            // Blank or missing fields give null.
            TrueCourse = GetFieldValue(data, 0, GetDouble);
            MagneticCourse = GetFieldValue(data, 2, GetDouble);
            // Index 4 is the speed in knots; the km/h value at index 6 is the one kept.
            MetricSpeed = GetFieldValue(data, 6, GetDouble);
        }
    }
}
