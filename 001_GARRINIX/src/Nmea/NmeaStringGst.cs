using System;

namespace GARRINIX.Nmea
{
    /// <summary>
    ///     An object containing GNSS Pseudorange Error Statistics.
    /// </summary>
    /// <example>
    ///     <code language="text" title="Example GST string 1">
    /// $GPGST,172814.0,0.006,0.023,0.020,273.6,0.023,0.020,0.031*6A
    ///         Message ID $GPGST
    ///         UTC of position fix
    ///         RMS value of the pseudorange residuals; includes carrier phase residuals during
    ///         periods of RTK (float) and RTK (fixed) processing
    ///         Error ellipse semi-major axis 1 sigma (m)
    ///         Error ellipse semi-minor axis 1 sigma (m)
    ///         Error ellipse orientation (degrees)
    ///         Latitude 1 sigma error (m)
    ///         Longitude 1 sigma error (m)
    ///         Height 1 sigma error (m)
    ///         checksum
    /// </code>
    /// </example>
    /// <example>
    ///     <code language="text" title="Example GST string 2">
    /// $GPGST,082356.00,1.8,,,,1.7,1.3,5.1*50
    ///         Message ID $GPGST
    ///         UTC of position fix "082356.00" 08:23:56 UTC.
    ///         RMS value Not available
    ///         Error ellipse semi-major axis 1 sigma (m) Not available
    ///         Error ellipse semi-minor axis 1 sigma (m) Not available
    ///         Error ellipse orientation (degrees), Not available
    ///         Latitude 1 sigma error (m) 1.7
    ///         Longitude 1 sigma error (m) 1.3
    ///         Height 1 sigma error (m) 5.1
    ///         checksum *50
    /// </code>
    /// </example>
    public class NmeaStringGst : NmeaString
    {
        /// <summary>
        ///     Constructor.
        /// </summary>
        /// <param name="talker"></param>
        /// <param name="message"></param>
        /// <param name="data"></param>
        /// <param name="checksum"></param>
        public NmeaStringGst(string talker, string message, string data, int checksum)
            : base(talker, message, data, checksum)
        {
        }

        /// <summary>
        ///     Gets the one sigma error in altitude in meters.
        /// </summary>
        public double? AltitudeErrorStandardDeviation { get; private set; }

        /// <summary>
        ///     Gets the one sigma error in the latitude direction in meters.
        /// </summary>
        public double? LatitudeErrorStandardDeviation { get; private set; }

        /// <summary>
        ///     The one sigma error in the longitude direction in meters.
        /// </summary>
        public double? LongitudeErrorStandardDeviation { get; private set; }

        /// <summary>
        ///     Gets the error ellipse orientation in degrees.
        /// </summary>
        public double? SemiMajorAxisErrorOrientation { get; private set; }

        /// <summary>
        ///     Gets the one sigma major axis of error ellipse in meters.
        /// </summary>
        public double? SemiMajorAxisOfErrorEllipseStandardDeviation { get; private set; }

        /// <summary>
        ///     Gets the one sigma minor axis of error ellipse in meters.
        /// </summary>
        public double? SemiMinorAxisOfErrorEllipseStandardDeviation { get; private set; }

        /// <summary>
        ///     Gets the value of the root mean squared standard deviation.
        /// </summary>
        /// <remarks>
        ///     This value includes the carrier phase residuals during periods of RTK (float) and RTK (fixed).
        /// </remarks>
        public double? TotalRmsStandardDeviation { get; private set; }

        /// <summary>
        ///     Gets the UTC fix time.
        /// </summary>
        public DateTime? UtcTime { get; private set; }

        /// <summary>
        ///     Parses a NMEA message string.
        /// </summary>
        /// <param name="data">An array of strings containing the comma-parsed NMEA string.</param>
        protected override void ParseData(string[] data)
        {
            // Fields are read by position through GetFieldValue. Missing trailing values and blank
            // fields both give null. For "082356.00,1.8,,,,1.7,1.3,5.1" the time is 08:23:56,
            // index 1 gives 1.8, and indexes 2 to 4 are null. Latitude, longitude and altitude
            // then get 1.7, 1.3 and 5.1.
            UtcTime = GetFieldValue(data, 0, GetUtcTime);
            // Index 1 is the RMS value of the pseudorange residuals.
            TotalRmsStandardDeviation = GetFieldValue(data, 1, GetDouble);
            SemiMajorAxisOfErrorEllipseStandardDeviation = GetFieldValue(data, 2, GetDouble);
            SemiMinorAxisOfErrorEllipseStandardDeviation = GetFieldValue(data, 3, GetDouble);
            // Index 4 is an angle in degrees; the other numeric fields are metres.
            SemiMajorAxisErrorOrientation = GetFieldValue(data, 4, GetDouble);
            LatitudeErrorStandardDeviation = GetFieldValue(data, 5, GetDouble);
            LongitudeErrorStandardDeviation = GetFieldValue(data, 6, GetDouble);
            AltitudeErrorStandardDeviation = GetFieldValue(data, 7, GetDouble);
        }
    }
}
