using System;

namespace GARRINIX.Nmea
{
    /// <summary>
    ///     GNSS Satellite Fault Detection
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         The GPS receiver may use the RAIM function, predictions of satellite availability, and a
    ///         failure mode model to determine if there are any failures detected in the navigation solution.
    ///         This message provides information to a receiver autonomous integrity monitoring (RAIM)-capable
    ///         receiver about the integrity of the position information provided to the SBAS user.
    ///     </para>
    ///     <para>
    ///         Refer to ITU-R M. 821-1 or IEC 61162-1 for information on the RAIM function.  FEC 61162-1 has
    ///         also been adopted by the International Civil Aviation Organization (ICAO) and CAN/MIL-STD
    ///         129A, parts 3 and 7.
    ///     </para>
    /// </remarks>
    /// <example>
    ///     <code language="text" title="Example GBS Sentences">
    /// $GPGBS,081616.049,1.9,2.0,3.0,1,0.0,0.0,0.0*4F
    /// $GPGBS,081616.049,?,2.0,1,9.4,0.0*65
    /// $GPGBS,081616.049,1.9,?,?*4A
    /// $GPGBS,081616.049,?,?,?,0*55
    /// </code>
    /// </example>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
    public class NmeaStringGbs : NmeaString
    {
        /// <summary>
        ///     Constructor with parameters.
        /// </summary>
        /// <param name="talker"></param>
        /// <param name="message"></param>
        /// <param name="data"></param>
        /// <param name="checksum"></param>
        public NmeaStringGbs(string talker, string message, string data, int checksum)
            : base(talker, message, data, checksum)
        {
        }

        /// <summary>
        ///     Gets the altitude error estimate (Metres).
        /// </summary>
        public double? AltitudeErrorEstimation { get; private set; }

        /// <summary>
        ///     Gets the latitude error estimate (Metres).
        /// </summary>
        public double? LatitudeErrorEstimation { get; private set; }

        /// <summary>
        ///     Gets the longitude error estimate (Metres).
        /// </summary>
        public double? LongitudeErrorEstimation { get; private set; }

        /// <summary>
        ///     Gets the measurement error estimate.
        /// </summary>
        public double? MeasurementErrorEstimate { get; private set; }

        /// <summary>
        ///     Gets the PRN of the satellite that has failed.
        /// </summary>
        public int? PrnOfFailedSatellite { get; private set; }

        /// <summary>
        ///     Gets the standard deviation of the position fix.
        /// </summary>
        public double? StandardDeviationOfPosition { get; private set; }

        /// <summary>
        ///     Gets the UTC time when these error estimates are valid.
        /// </summary>
        public DateTime? UtcTime { get; private set; }

        /// <summary>
        ///     Parses a NMEA message string.
        /// </summary>
        /// <param name="data">An array of strings containing the comma-parsed NMEA string.</param>
        protected override void ParseData(string[] data)
        {
            // $GPGBS,081616.049,1.9,2.0,3.0,1,0.0,0.0,0.0*4F
            // $GPGBS,172814.0,0.8,1.8,3.1,6,,,,

            // The number and content of the data fields depend on the implementation and GLA
            // options selected.  Therefore, GBS sentences from different sources receiving data
            // from the same different antennas will probably not have the same number or content
            // of fields.

            // Use User's UTC time when this fix is valid.  This is the estimated time when the error
            // estimates are applicable.  Estimated errors for fix for this time are given.
            UtcTime = GetFieldValue(data, 0, GetUtcTime);

            // data elements 1 through 3 are the same as the GST statement.
            // 1: Estimated latitude (Metres)
            LatitudeErrorEstimation = GetFieldValue(data, 1, GetDouble);

            // 2: Estimated longitude (Metres)
            LongitudeErrorEstimation = GetFieldValue(data, 2, GetDouble);

            // 3: Estimated altitude (Metres)
            AltitudeErrorEstimation = GetFieldValue(data, 3, GetDouble);

            // 4: PRN of the satellite that has failed
            PrnOfFailedSatellite = GetFieldValue(data, 4, GetInt);

            // 5:The probability (in 1.0e-5 units) of the receiver computing a position containing a
            // position error more than 3 times the standard deviation of all visible satellites where
            // the error on the satellite range measurements implied by the failure is 12 metres. This
            // is the measurement error estimate
            MeasurementErrorEstimate = GetFieldValue(data, 5, GetDouble);

            // 6: The standard deviation, in metres, of the normal distribution that the receiver assumes
            // is the probability distribution of the measurement error in the satellite range. This
            // number may be different from that estimated by the receiver. The measurement error
            // estimate from element 5 is, in part, computed from this number.
            StandardDeviationOfPosition = GetFieldValue(data, 6, GetDouble);
        }
    }
}
