using System.Collections.Generic;
using GARRINIX.Positioning;

namespace GARRINIX.Nmea
{
    /// <summary>
    ///     Encapsulates a NMEA GSA sentence class.
    /// </summary>
    /// <example>
    ///     <code language="text" title="Example GSA string">
    /// $GPGSA,A,3,29,18,14,10,22,31,03,07,,,,,3.80,2.32,3.02*0A
    /// $GPGSA,A,3,23,31,22,16,03,07,,,,,,,1.92,1.42,1.30*36
    /// Message ID $GPGSA
    ///     SPS modes:
    ///         A = Automatic
    ///         M = Manual
    ///     Fix type:
    ///
    ///         1 = Fix not available
    ///         2 = 2D
    ///         3 = 3D
    ///     PRNs used:
    ///
    /// PDOP
    /// HDOP
    /// VDOP
    /// checksum
    /// </code>
    /// </example>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
    public sealed class NmeaStringGsa : NmeaString
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="talker"></param>
        /// <param name="message"></param>
        /// <param name="data"></param>
        /// <param name="checksum"></param>
        public NmeaStringGsa(string talker, string message, string data, int checksum)
            : base(talker, message, data, checksum)
        {
            // Starts empty; ParseData only appends to it.
            SatellitesInUse = new List<int>();
        }

        /// <summary>
        ///     Gets the fix quality.
        /// </summary>
        public FixType FixType { get; private set; }

        /// <summary>
        ///     Gets horizontal dilution of precision.
        /// </summary>
        public double? Hdop { get; private set; }

        /// <summary>
        ///     Gets the mode the unit is operating in.
        /// </summary>
        public SatelliteSelection Mode1 { get; private set; }

        /// <summary>
        ///     Gets position dilution of precision.
        /// </summary>
        public double? Pdop { get; private set; }

        /// <summary>
        ///     Gets a collection of the satellites used.
        /// </summary>
        public IList<int> SatellitesInUse { get; }

        /// <summary>
        ///     Gets vertical dilution of precision.
        /// </summary>
        public double? Vdop { get; private set; }

        /// <summary>
        ///     Parses a NMEA message string.
        /// </summary>
        /// <param name="data">An array of strings containing the comma-parsed NMEA string.</param>
        protected override void ParseData(string[] data)
        {
            // Needs all 17 fields: mode, fix type, 12 PRN slots, PDOP, HDOP and VDOP. A shorter
            // sentence sets nothing and leaves the list empty.
            if (data.Length >= 17)
            {
                Mode1 = GetMode1(data[0]);
                FixType = GetMode2(data[1]);

                // The next 12 indices are satellites used.
                for (var index = 0; index < 12; ++index)
                {
                    var nextSatellite = GetInt(data[2 + index]);
                    // Blank slots give null and are skipped. 0 is skipped too, which also drops
                    // slots whose text is not a number because GetInt returns 0 for them.
                    // "23,31,,,," keeps 23 and 31.
                    if (nextSatellite.HasValue && nextSatellite != 0)
                    {
                        SatellitesInUse.Add(nextSatellite.Value);
                    }
                }

                // PDOP sits right after the twelve PRN slots, at 2 + 12 = 14.
                Pdop = GetDouble(data[14]);
                Hdop = GetDouble(data[15]);
                Vdop = GetDouble(data[16]);
            }
        }
    }
}
