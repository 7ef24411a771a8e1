using System.Collections.Generic;
using System.Collections.ObjectModel;
using GARRINIX.Positioning;

namespace GARRINIX.Nmea
{
    /// <summary>
    ///     A class encapsulating a GSV string.
    /// </summary>
    /// <example>
    ///     <code language="text" title="Example GSV string">
    /// $GPGSV,3,1,09,29,36,029,42,21,46,314,43,26,44,020,43,18,36,141,44*7D
    /// $GPGSV,3,2,09,16,32,306,41,50,28,044,36,10,26,232,33,14,24,090,27*77
    /// $GPGSV,3,3,09,22,22,189,27,03,09,137,31*4D
    /// Message ID $GPGSV
    ///         number of messages
    ///         message_number
    ///         total number of SVs in view
    ///         SV PRN number
    ///         elevation
    ///         azimuth
    ///         SNR
    ///         ...    Repeat for up to four SVs per sentence
    ///
    /// checksum
    /// </code>
    /// </example>
    public sealed class NmeaStringGsv : NmeaString
    {
        /// <summary>
        ///     A backing store for the satellites we can see.
        /// </summary>
        private readonly List<Satellite> _satellitesInView;

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="talker"></param>
        /// <param name="message"></param>
        /// <param name="data"></param>
        /// <param name="checksum"></param>
        public NmeaStringGsv(string talker, string message, string data, int checksum)
            : base(talker, message, data, checksum)
        {
            // SatellitesInView wraps this list in a new read-only view on every call, and the view
            // reflects later changes.
            _satellitesInView = new List<Satellite>();
        }

        /// <summary>
        ///     Gets the message number from the GSV NMEA string.
        /// </summary>
        public int? MessageNumber { get; private set; }

        /// <summary>
        ///     Gets the total number of messages from the GSV NMEA string.
        /// </summary>
        public int? NumberOfMessages { get; private set; }

        /// <summary>
        ///     Gets the number of satellites in view.
        /// </summary>
        public int? NumberOfSatellitesInView { get; private set; }

        /// <summary>
        ///     Gets a list of the <see cref="Satellite" />'s we can see.
        /// </summary>
        public ReadOnlyCollection<Satellite> SatellitesInView => new ReadOnlyCollection<Satellite>(_satellitesInView);

        /// <summary>
        ///     Parses a NMEA message string.
        /// </summary>
        /// <param name="data">An array of strings containing the comma-parsed NMEA string.</param>
        protected override void ParseData(string[] data)
        {
            // Header fields: the number of messages, this message's number, and the satellites in
            // view across all messages.
            if (data.Length >= 3)
            {
                NumberOfMessages = GetInt(data[0]);
                MessageNumber = GetInt(data[1]);
                NumberOfSatellitesInView = GetInt(data[2]);
            }
            // Counts only complete four-field groups after the header, and a partial group is
            // ignored. The last example sentence has 11 fields, so (11 - 3) / 4 = 2 satellites.
            // Fewer than three fields gives 0 because integer division truncates toward zero.
            var iterationCount = (data.Length - 3) / 4;
            var index = 3;
            for (var dataSetPosition = 1; dataSetPosition <= iterationCount; dataSetPosition++)
            {
                var prn = GetInt(data[index]);
                index++;
                var elevation = GetInt(data[index]);
                index++;
                var azimuth = GetInt(data[index]);
                index++;
                var signalStrength = GetInt(data[index]);
                index++;

                // A satellite needs PRN, elevation and azimuth. A blank SNR is allowed and stored
                // as -1.
                if (prn.HasValue && elevation.HasValue && azimuth.HasValue)
                {
                    var satellite = new Satellite(prn.Value, elevation.Value, azimuth.Value, signalStrength ?? -1);
                    _satellitesInView.Add(satellite);
                }
            }
        }
    }
}
