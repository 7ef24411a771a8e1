/*
 * Builds the CFG-NMEA configuration command for a u-blox receiver. The constructor packs its
 * arguments into a fixed-order byte payload through CreatePayload and passes it, with the
 * identifier from PollNmeaProtocolCommand.CfgNmea, to the ConfigureUbloxCommand base.
 */
using SELVEREN.Common;
using System.Collections.Generic;

namespace GARRINIX.Devices.Ublox
{
    public class ConfigureNmeaProtocolCommand : ConfigureUbloxCommand
    {
        public ConfigureNmeaProtocolCommand(byte filter, byte nmeaVersion, byte numSv, byte flags, uint gnssToFilter, byte svNumbering, byte mainTalkerId, byte gsvTalkerId, char[] bdsTalkerId) : base(PollNmeaProtocolCommand.CfgNmea, CreatePayload(filter, nmeaVersion, numSv, flags, gnssToFilter, svNumbering, mainTalkerId, gsvTalkerId, bdsTalkerId), "CFG-NMEA")
        {
        }

        /// <summary>
        /// The payload fields follow the argument order, except that a marker byte goes before the
        /// two talker-ID characters and six zero bytes close the payload.
        /// </summary>
        private static byte[] CreatePayload(byte filter, byte nmeaVersion, byte numSv, byte flags, uint gnssToFilter, byte svNumbering, byte mainTalkerId, byte gsvTalkerId, char[] bdsTalkerId)
        {
            List<byte> bytes = new List<byte>
            {
                filter,
                nmeaVersion,
                numSv,
                flags
            };

            bytes.AddRange(EndianAwareBitConverter.GetBytes(gnssToFilter));
            bytes.Add(svNumbering);
            bytes.Add(mainTalkerId);
            bytes.Add(gsvTalkerId);
            bytes.Add(1); // bdsTalkerId is specified and has length 2
            // bdsTalkerId needs at least two elements, or the indexing throws
            // IndexOutOfRangeException. Any extra elements are ignored.
            bytes.Add((byte)bdsTalkerId[0]);
            bytes.Add((byte)bdsTalkerId[1]);
            bytes.Add(0); // Reserved
            bytes.Add(0); // Reserved
            bytes.Add(0); // Reserved
            bytes.Add(0); // Reserved
            bytes.Add(0); // Reserved
            bytes.Add(0); // Reserved
            return bytes.ToArray();
        }
    }
}
