/*
 * Polls the receiver's rate configuration and keeps only the time between measurements from the
 * reply.
 */
using System.Collections.Generic;
using SELVEREN.Common;
using SELVEREN.Common.Logging;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// Command for polling the current measurement rate
    /// </summary>
    public class PollUpdateRate : ConfigureUbloxCommand
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public PollUpdateRate() 
            : base(ConfigureRateCommand.RateMessageId, new byte[] {}, "POLL-CFG-RATE")
        {
            CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
        }

        /// <summary>
        /// Time between GNSS measurements (ms)
        /// </summary>
        public ushort? MeasurementRate { get; private set; }

        /// <inheritdoc />
        protected override bool OnPayloadReceived(List<byte> receivedPayload, ILogger logger)
        {
            // At least six bytes are required, although only the first two are read.
            if (receivedPayload.Count < 6)
            {
                return false;
            }

            // The first two bytes are read little-endian. For example, the bytes E8 03 give 1000
            // ms.
            MeasurementRate = EndianAwareBitConverter.ToUInt16(receivedPayload.ToArray(), 0, Endianness.LittleEndian);
            return true;
        }
    }
}
