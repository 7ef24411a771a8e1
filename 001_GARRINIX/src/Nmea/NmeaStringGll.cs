using System;
using GARRINIX.Positioning;

namespace GARRINIX.Nmea
{
    /// <summary>
    ///     A class encapsulating a GLL string that contains GPS fix data.
    /// </summary>
    public sealed class NmeaStringGll : NmeaString
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="talker">The talker value of the NMEA string.</param>
        /// <param name="message">The message value of the NMEA string.</param>
        /// <param name="data">The data for the NMEA string.</param>
        /// <param name="checksum">The expected checksum for the NMEA string.</param>
        public NmeaStringGll(string talker, string message, string data, int checksum)
            : base(talker, message, data, checksum)
        {
        }

        /// <summary>
        ///     Gets the E/W direction in a GGL fix statement.
        /// </summary>
        public Direction EastWestIndicator { get; private set; }

        /// <summary>
        ///     Gets the latitude as a value in degrees.
        /// </summary>
        public string Latitude { get; private set; }

        /// <summary>
        ///     Gets the longitude as a value in degrees.
        /// </summary>
        public string Longitude { get; private set; }

        /// <summary>
        ///     Gets the N/S direction in a GGL fix statement.
        /// </summary>
        public Direction NorthSouthIndicator { get; private set; }

        /// <summary>
        ///     Gets the GPS time of the fix.
        /// </summary>
        public DateTime? UtcTime { get; private set; }

        /// <summary>
        /// Fields are latitude, N/S, longitude, E/W and UTC time, in that order; later fields are
        /// not read. Each read is guarded by the array length, so a short sentence leaves the rest
        /// at defaults. Latitude and longitude stay as raw text.
        /// </summary>
        protected override void ParseData(string[] data)
        {
            var length = data.Length;
            if (length >= 1)
            {
                Latitude = data[0];
            }
            if (length >= 2)
            {
                NorthSouthIndicator = GetDirection(data[1]);
            }
            if (length >= 3)
            {
                Longitude = data[2];
            }
            if (length >= 4)
            {
                EastWestIndicator = GetDirection(data[3]);
            }
            if (length >= 5)
            {
                UtcTime = GetUtcTime(data[4]);
            }
        }
    }
}
