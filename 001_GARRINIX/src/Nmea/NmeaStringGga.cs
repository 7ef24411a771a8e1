using System;
using GARRINIX.Positioning;

namespace GARRINIX.Nmea
{
    /// <summary>
    ///     GPS Fix Data
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         Time, position and fix related data of a GPS receiver.
    ///     </para>
    /// </remarks>
    /// <example>
    ///     <code language="text" title="Example of a GGA string">
    /// $GPGGA,111738.00,4012.40566,N,07510.75699,W,1,6,1.08,88.2,M,-34.2,M,16.1,0000*55
    /// $GPGGA,095743.00,,N,,E,0,0,,,M,0.0,M,,0000*4C
    ///</code>
    /// </example>
    public class NmeaStringGga : NmeaString
    {
        /// <summary>
        ///     Constructor with parameters.
        /// </summary>
        /// <param name="talker"></param>
        /// <param name="message"></param>
        /// <param name="data"></param>
        /// <param name="checksum"></param>
        public NmeaStringGga(string talker, string message, string data, int checksum)
            : base(talker, message, data, checksum)
        {
        }

        /// <summary>
        ///     Gets the age (in seconds) of the differential correction.
        /// </summary>
        public double? AgeOfDiffCorr { get; private set; }

        /// <summary>
        ///     Gets the ID of the different reference station.
        /// </summary>
        public int? DiffRefStationId { get; private set; }

        /// <summary>
        ///     Gets the longitude direction. (<see cref="Direction.East" /> or <see cref="Direction.West" />)
        /// </summary>
        public Direction EastWestIndicator { get; private set; }

        /// <summary>
        ///     Gets if the GPS position is valid or not.
        /// </summary>
        public FixQuality FixQuality { get; private set; }

        /// <summary>
        ///     Gets the undulation of the geoid.
        /// </summary>
        public double? GeoidSeparation { get; private set; }

        /// <summary>
        ///     Gets the unit of the geoid undulation.
        /// </summary>
        public NmeaUnit GeoidSeparationUnits { get; private set; }

        /// <summary>
        ///     Gets the horizontal dilution of precision (HDOP).
        /// </summary>
        public double? Hdop { get; private set; }

        /// <summary>
        ///     Gets the latitude as a value in degrees.
        /// </summary>
        public string Latitude { get; private set; }

        /// <summary>
        ///     Gets the longitude as a value in degrees.
        /// </summary>
        public string Longitude { get; private set; }

        /// <summary>
        ///     Gets the MSL altitude of a <see cref="GpsPosition" />.
        /// </summary>
        public double MslAltitude { get; private set; }

        /// <summary>
        ///     Gets the height units of the of a <see cref="GpsPosition" />.
        /// </summary>
        public NmeaUnit MslAltitudeUnits { get; private set; }

        /// <summary>
        ///     Gets the latitude direction.
        /// </summary>
        public Direction NorthSouthIndicator { get; private set; }

        /// <summary>
        ///     Gets the satellites used in determining this <see cref="GpsPosition" />.
        /// </summary>
        public int? SatelitesUsed { get; private set; }

        /// <summary>
        ///     Gets the GPS time the fix was taken.
        /// </summary>
        public DateTime? UtcTime { get; private set; }

        /// <summary>
        ///     Gets the [UTC] timestamp from the given GPGGA string.
        /// </summary>
        /// <param name="nmeaString">The NMEA string from which to extract the UTC timestamp.</param>
        /// <returns>A <see cref="DateTime" /> value representing the timestamp.</returns>
        public static DateTime? GetTimestamp(string nmeaString)
        {
            // Assumes a seven-character "$GPGGA," prefix and a nine-character time such as
            // "111738.00". Strings shorter than 16 characters throw from Substring.
            return GetUtcTime(nmeaString.Substring(7, 9));
        }

        /// <summary>
        ///     Parses a NMEA message string.
        /// </summary>
        /// <param name="data">An array of strings containing the comma-parsed NMEA string.</param>
        protected override void ParseData(string[] data)
        {
            // Each field is read only if the split produced it, so a truncated sentence leaves
            // later properties at their defaults instead of throwing.
            var length = data.Length;
            if (length >= 1)
            {
                UtcTime = GetUtcTime(data[0]);
            }
            if (length >= 2)
            {
                // Kept as the raw field text, e.g. "4012.40566", with no conversion. It is blank
                // when the receiver has no position.
                Latitude = data[1];
            }
            if (length >= 3)
            {
                NorthSouthIndicator = GetDirection(data[2]);
            }
            if (length >= 4)
            {
                Longitude = data[3];
            }
            if (length >= 5)
            {
                EastWestIndicator = GetDirection(data[4]);
            }
            if (length >= 6)
            {
                // A blank quality field throws inside GetFixQuality and fails the whole parse.
                FixQuality = GetFixQuality(data[5]);
            }
            if (length >= 7)
            {
                SatelitesUsed = GetInt(data[6]);
            }
            if (length >= 8)
            {
                Hdop = GetDouble(data[7]);
            }
            if (length >= 9)
            {
                // MslAltitude is not nullable, so a blank altitude reads as 0 and cannot be told
                // apart from sea level.
                MslAltitude = GetDouble(data[8]) ?? 0;
            }
            if (length >= 10)
            {
                MslAltitudeUnits = GetUnit(data[9]);
            }
            if (length >= 11)
            {
                // Can be negative, e.g. "-34.2".
                GeoidSeparation = GetDouble(data[10]);
            }
            if (length >= 12)
            {
                GeoidSeparationUnits = GetUnit(data[11]);
            }
            if (length >= 13)
            {
                AgeOfDiffCorr = GetDouble(data[12]);
            }
            if (length >= 14)
            {
                // Parsed as an integer, so "0000" becomes 0.
                DiffRefStationId = GetInt(data[13]);
            }
        }
    }
}
