using System;
using System.Collections.Generic;
using SELVEREN.Common.Logging;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// Command used to poll the rate interval for a given NMEA message type. Only messages supported
    /// in <see cref="UbloxNmeaMessages"/> is supported
    /// </summary>
    public class PollMessageConfigCommand : ConfigureUbloxCommand
    {
        public const byte CfgMsgId = 0x01;
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">NMEA message to poll for</param>
        public PollMessageConfigCommand(UbloxNmeaMessages message) 
            : base(CfgMsgId, CreatePayload(message), $"POLL-MSG-{message}")
        {
            Message = message;
            CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
            Timeout = TimeSpan.FromMilliseconds(1000);
        }

        /// <summary>
        /// NMEA message value polled for
        /// </summary>
        public UbloxNmeaMessages Message { get; }

        private List<byte> _portSendRates;

        /// <summary>
        /// List of send rates on the different ports. Not supported by all receiver types.
        /// Collection can be empty if receiver doesn't support this option.
        /// </summary>
        public IReadOnlyList<byte> PortSendRates => _portSendRates;

        /// <summary>
        /// Create the send payload representing the polled Ublox NMEA message
        /// </summary>
        /// <param name="message">Ublox NMEA message</param>
        /// <returns>Command payload</returns>
        private static byte[] CreatePayload(UbloxNmeaMessages message)
        {
            // 0xF0 is the message class sent ahead of the NMEA message ID.
            return new[]{StandardNmeaClass, (byte)message};
        }

        /// <inheritdoc />
        protected override bool OnPayloadReceived(List<byte> receivedPayload, ILogger logger)
        {
            // The list is rebuilt before the length check, so a short reply leaves PortSendRates
            // empty rather than null or stale.
            _portSendRates = new List<byte>();

            if (receivedPayload.Count < 3)
            {
                return false;
            }

            // Bytes 0 and 1 repeat the polled message class and ID; each later byte is the rate
            // for one port, indexed from 0.
            for (int i = 2; i < receivedPayload.Count; i++)
            {
                _portSendRates.Add(receivedPayload[i]);
                logger.DebugFormatted("{0} rate port index {1}: {2} hz", Message, i - 2, receivedPayload[i]);
            }

            return true;
        }
    }
}
