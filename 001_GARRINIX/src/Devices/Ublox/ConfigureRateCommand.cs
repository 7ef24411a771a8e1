/*
 * Builds the CFG-RATE command. Its payload is three ushort values, the rate in milliseconds
 * followed by two fixed 1s, sent under RateMessageId through the ConfigureUbloxCommand base.
 */
using SELVEREN.Common;
using System.Collections.Generic;

namespace GARRINIX.Devices.Ublox
{
    public class ConfigureRateCommand : ConfigureUbloxCommand
    {
        public const byte RateMessageId = 0x08;

        public ConfigureRateCommand(ReceiverUpdateRates rate) : base(RateMessageId, CreatePayload(rate), "CFG-RATE")
        {
        }

        private static byte[] CreatePayload(ReceiverUpdateRates rate)
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(EndianAwareBitConverter.GetBytes((ushort)rate.ToMilliseconds()));
            // The two trailing values are always 1, whatever rate is passed.
            bytes.AddRange(EndianAwareBitConverter.GetBytes((ushort)1));
            bytes.AddRange(EndianAwareBitConverter.GetBytes((ushort)1));

            return bytes.ToArray();
        }
    }
}
