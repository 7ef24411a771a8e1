using System;
using System.Collections.Generic;
using SELVEREN.Common;
using SELVEREN.Common.Logging;

namespace GARRINIX.Devices.Ublox
{
    /// <inheritdoc />
    /// <summary>
    /// Polls the NMEA protocol from the receiver
    /// </summary>
    public class PollNmeaProtocolCommand : ConfigureUbloxCommand
    {
        public const byte CfgNmea = 0x17;

        public PollNmeaProtocolCommand() 
            : base(CfgNmea, new byte[] {}, "POLL-NMEA")
        {
            CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
        }

        /// <summary>
        /// BDS talker ID, only supported in protocol versions >= 2.10
        /// </summary>
        public char[] BdsTalkerId { get; private set; }

        /// <summary>
        /// Filter bit mask (see <see cref="NmeaFilter"/>
        /// </summary>
        public byte? Filter { get; private set; }

        /// <summary>
        /// Bit mask of other options (see <see cref="NmeaFlag"/>
        /// </summary>
        public byte? Flags { get; private set; }

        /// <summary>
        /// Filter for which GNSS system's NMEA messages are sent (si <see cref="NmeaGnssToFilter"/>)
        /// </summary>
        public uint? GnssToFilter { get; private set; }

        /// <summary>
        /// GSV message talker ID. When set to <see cref="Devices.Ublox.NmeaTalkerIds.Gp"/>, then the GSV
        /// messages will contain data for all GNSS types.
        /// </summary>
        public byte? GsvTalkerId { get; private set; }

        /// <summary>
        /// Main talker ID
        /// </summary>
        public byte? MainTalkerId { get; private set; }

        /// <summary>
        /// Maximum number of SVs
        /// </summary>
        public byte? MaxNumSv { get; private set; }

        /// <summary>
        /// Nmea version
        /// </summary>
        public Version NmeaVersion { get; private set; }

        /// <summary>
        /// NMEA version as byte
        /// </summary>
        public byte? NmeaVersionByte { get; private set; }

        /// <summary>
        /// Satellite numbering mode (see <see cref="Devices.Ublox.SvNumberingMode"/>)
        /// </summary>
        public byte? SvNumbering { get; private set; }

        /// <summary>
        /// Protocol version
        /// </summary>
        public byte? Version { get; private set; }

        /// <inheritdoc />
        protected override bool OnPayloadReceived(List<byte> receivedPayload, ILogger logger)
        {
            if (receivedPayload.Count < 12)
            {
                return false;
            }

            Filter = receivedPayload[0];
            NmeaVersionByte = receivedPayload[1];

            // Any other version byte leaves NmeaVersion null, while NmeaVersionByte still holds
            // the raw value.
            switch (receivedPayload[1])
            {
                case 0x41:
                    NmeaVersion = new Version(4, 1);
                    break;
                case 0x40:
                    NmeaVersion = new Version(4, 0);
                    break;
                case 0x23:
                    NmeaVersion = new Version(2, 3);
                    break;
                case 0x21:
                    NmeaVersion = new Version(2, 1);
                    break;
            }

            MaxNumSv = receivedPayload[2];
            Flags = receivedPayload[3];
            // Bytes 4 to 7 form a little-endian 32-bit mask.
            GnssToFilter = EndianAwareBitConverter.ToUInt32(receivedPayload.ToArray(), 4, Endianness.LittleEndian);
            SvNumbering = receivedPayload[8];
            MainTalkerId = receivedPayload[9];
            GsvTalkerId = receivedPayload[10];
            Version = receivedPayload[11];

            // BDS talker ID is not supported in all versions of the protocol
            if (receivedPayload.Count >= 14)
            {
                BdsTalkerId = new []{(char)receivedPayload[12], (char)receivedPayload[13]};
            }

            return true;
        }
    }
}
