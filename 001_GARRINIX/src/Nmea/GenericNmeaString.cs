using System;

namespace GARRINIX.Nmea
{
    /// <summary>
    ///     A generic parse string for NMEA.  This is a "fall through" parser for additional messages types.
    /// </summary>
    public class GenericNmeaString : NmeaString
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="talker"></param>
        /// <param name="message"></param>
        /// <param name="data"></param>
        /// <param name="checksum"></param>
        public GenericNmeaString(string talker, string message, string data, int checksum)
            : base(talker, message, data, checksum)
        {
        }

        /// <summary>
        ///     Parses a NMEA message string.
        /// </summary>
        /// <param name="data">An array of strings containing the comma-parsed NMEA string.</param>
        protected override void ParseData(string[] data)
        {
            // TryParseString returns generic records before the ParseData step, so this is not
            // reached there. Any direct call throws.
            throw new InvalidOperationException();
        }
    }
}
