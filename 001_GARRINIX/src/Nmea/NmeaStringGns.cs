using System;
using GARRINIX.Positioning;

namespace GARRINIX.Nmea
{
    /// <summary>
    ///     An object containing GNS (GNSS fix data) information.
    /// </summary>
    /// <example>
    ///     <code language="text" title="Example GNS strings">
    /// $GPGNS,224749.00,3333.4268304,N,11153.3538273,W,D,19,0.6,406.110,-26.294,6.0,0138,S,*46
    /// </code>
    ///     <para>
    ///         <see>http://gpsd.berlios.de/NMEA.txt</see>
    ///     </para>
    ///     <para>
    ///         <see>http://www.trimble.com/OEM_ReceiverHelp/V4.44/en/NMEA-0183messages_GNS.html</see>
    ///     </para>
    ///     <para>
    ///         <see>
    ///             http://www.u-blox.com/images/downloads/Product_Docs/u-blox6_ReceiverDescriptionProtocolSpec_(GPS.G6-SW-10018
    ///             ).pdf
    ///         </see>
    ///     </para>
    /// </example>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1819:Properties should not return arrays", Justification = "<Pending>")]
    public class NmeaStringGns : NmeaString
    {
        public NmeaStringGns(string talker, string message, string data, int checksum)
            : base(talker, message, data, checksum)
        {
        }

        /// <summary>
        ///     Gets or sets the age of the differential correction.
        /// </summary>
        /// <value>The age of differential corr.</value>
        public double? AgeOfDiffCorr { get; private set; }

        /// <summary>
        ///     Gets or sets the diff ref station id.
        /// </summary>
        /// <value>The diff ref station id.</value>
        public int? DiffRefStationId { get; private set; }

        /// <summary>
        ///     Gets or sets the east west indicator.
        /// </summary>
        /// <value>The east west indicator.</value>
        public Direction EastWestIndicator { get; private set; }

        /// <summary>
        ///     Gets or sets the glonass mode.
        /// </summary>
        /// <value>The glonass mode.</value>
        public char? GlonassMode { get; private set; }

        /// <summary>
        ///     Gets or sets the gps mode.
        /// </summary>
        /// <value>The gps mode.</value>
        public char? GpsMode { get; set; }

        /// <summary>
        ///     Gets or sets the HDOP.
        /// </summary>
        /// <value>The HDOP.</value>
        public double? Hdop { get; private set; }

        /// <summary>
        ///     Gets or sets the latitude.
        /// </summary>
        /// <value>The latitude.</value>
        public string Latitude { get; private set; }

        /// <summary>
        ///     Gets or sets the longitude.
        /// </summary>
        /// <value>The longitude.</value>
        public string Longitude { get; private set; }

        /// <summary>
        ///     Gets or sets the north south indicator.
        /// </summary>
        /// <value>The north south indicator.</value>
        public Direction NorthSouthIndicator { get; private set; }

        /// <summary>
        ///     Gets or sets the raw mode.
        /// </summary>
        /// <value>The raw mode.</value>
        public string RawMode { get; private set; }

        /// <summary>
        ///     Gets or sets the sats in position.
        /// </summary>
        /// <value>The sats in position.</value>
        public int? SatsInPosition { get; private set; }

        /// <summary>
        ///     Gets or sets the GPS time of the fix.
        /// </summary>
        /// <value>The GPS time of the fix.</value>
        public DateTime? UtcTime { get; private set; }

        #region Overridden Methods

        /// <summary>
        ///     Parses a NMEA message string.
        /// </summary>
        /// <param name="data">An array of strings containing the comma-parsed NMEA string.</param>
        protected override void ParseData(string[] data)
        {
            // The first five fields follow the GGA layout: time, latitude, N/S, longitude, E/W.
            // Each read is guarded by length, so missing trailing fields leave defaults.
            var length = data.Length;
            if (length >= 1)
            {
                UtcTime = GetUtcTime(data[0]);
            }
            if (length >= 2)
            {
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
                // The mode field holds one letter per system. The first letter is GPS, the second
                // GLONASS, and the whole text is kept in RawMode. "D" gives GpsMode 'D' and no
                // GlonassMode; "AN" gives 'A' and 'N'. An empty field leaves all three null.
                if (!string.IsNullOrEmpty(data[5]))
                {
                    GpsMode = data[5][0];
                    if (data[5].Length >= 2)
                    {
                        GlonassMode = data[5][1];
                    }

                    RawMode = data[5];
                }
            }
            if (length >= 7)
            {
                // Satellite count, e.g. "19" in the class example.
                SatsInPosition = GetInt(data[6]);
            }
            if (length >= 8)
            {
                Hdop = GetDouble(data[7]);
            }
            // Altitude and geoid separation (data[8] and data[9]) are not parsed.
            if (length >= 11)
            {
                // Indexes 10 and 11 follow the two skipped altitude fields. In the class example
                // they are 6.0 and "0138", which becomes 138.
                AgeOfDiffCorr = GetDouble(data[10]);
            }
            if (length >= 12)
            {
                // Fields after index 11 are not read, such as the "S" in the example.
                DiffRefStationId = GetInt(data[11]);
            }
        }

        #endregion Overridden Methods
    }
}
