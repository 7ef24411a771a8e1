using System;
using GARRINIX.Positioning;

namespace GARRINIX.Nmea
{
    /// <summary>
    ///     An object containing Recommended Minimum GPS/Transit Data.
    /// </summary>
    /// <example>
    ///     <code language="text" title="Example RMC sentence">
    /// $GPRMC,194503.000,A,5333.980,N,11320.434,W,0.84,45.58,190409,,,A*5E
    ///                 Message ID $GPRMC
    ///                 UTC of position fix
    ///                 Status A=active or V=void
    ///                 Latitude
    ///                 N/S Indicator
    ///                 Longitude
    ///                 E/W Indicator
    ///                 Speed in knots
    ///                 Track angle in degrees (True)
    ///                 Date
    ///                 Magnetic variation
    ///                 E/W Indicator
    ///                 Mode Indicator, N=Data Not Valid, A=Autonomous, D=Differential, E=Estimated,M=Manual Input Mode, S=Simulator, F=RTK Float, R=RTK Integer
    ///                 checksum
    /// </code>
    /// </example>
    public sealed class NmeaStringRmc : NmeaString
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="talker"></param>
        /// <param name="message"></param>
        /// <param name="data"></param>
        /// <param name="checksum"></param>
        public NmeaStringRmc(string talker, string message, string data, int checksum)
            : base(talker, message, data, checksum)
        {
        }

        /// <summary>
        ///     Gets the course in degrees over ground.
        /// </summary>
        public double? CourseOverGround { get; private set; }

        /// <summary>
        ///     Gets the UTC date of the fix.
        /// </summary>
        public DateTime Date { get; private set; }

        /// <summary>
        ///     Gets the logitudinal direction of the fix.
        /// </summary>
        public Direction EastWestIndicator { get; private set; }

        /// <summary>
        ///     Gets the latitude of the the fix.
        /// </summary>
        public string Latitude { get; private set; }

        /// <summary>
        ///     Gets the longitude of the fix.
        /// </summary>
        public string Longitude { get; private set; }

        /// <summary>
        ///     Gets the magnetic variation of the fix.
        /// </summary>
        public double? MagneticVariation { get; private set; }

        /// <summary>
        ///     Gets the latitudinal direction of the fix.
        /// </summary>
        public Direction NorthSouthIndicator { get; private set; }

        /// <summary>
        ///     Gets the speed in knots that the object is traveling.
        /// </summary>
        public double? SpeedOverGround { get; private set; }

        /// <summary>
        ///     Gets the UTC time the fix was taken.
        /// </summary>
        public DateTime? UtcTime { get; private set; }

        /// <summary>
        ///     Parses a NMEA message string.
        /// </summary>
        /// <param name="data">An array of strings containing the comma-parsed NMEA string.</param>
        protected override void ParseData(string[] data)
        {
            // Needs at least nine fields. A shorter sentence sets nothing, and Date stays
            // default(DateTime).
            if (data.Length >= 9)
            {
                //$GPRMC,233650,A,4005.116,N,10504.317,W,033.5,140.6,030897,09.6,E*5A
                UtcTime = GetUtcTime(data[0]);
                // Index 1 holds the A/V status and is not read, so a void sentence still fills
                // every property.
                Latitude = data[2];
                NorthSouthIndicator = GetDirection(data[3]);
                Longitude = data[4];
                EastWestIndicator = GetDirection(data[5]);
                SpeedOverGround = GetDouble(data[6]);
                CourseOverGround = GetDouble(data[7]);
                // Expects DDMMYY: "190409" is 19 April 2009. An impossible date throws and fails
                // the whole parse.
                Date = GetDateTime(data[8]);
                // A missing field gives 0.0, while a present but blank one gives null. The example
                // "...,190409,,,A" yields null. The E/W letter at index 10 is not read.
                MagneticVariation = data.Length >= 10 ? GetDouble(data[9]) : 0.0;
            }
        }
    }
}
