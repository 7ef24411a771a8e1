using System.Collections.Generic;
using SELVEREN.Common;
using SELVEREN.Common.Logging;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// Command used to retrieve the port configuration from the device
    /// </summary>
    public class PollPortConfigCommand : ConfigureUbloxCommand
    {
        /// <summary>
        /// CFG PRT message class
        /// </summary>
        public const byte CfgPrtId = 0x00;

        /// <summary>
        /// Constructor
        /// </summary>
        public PollPortConfigCommand()
            : base(CfgPrtId, new byte[] { }, "POLL-PRT")
        {
            CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
        }

        /// <summary>
        /// Baud rate for the given port.
        /// </summary>
        public int? BaudRate { get; private set; }

        /// <summary>
        /// Mask of protocols to accept at the port (see <see cref="InProtoMask"/>)
        /// </summary>
        public InProtoMask? InProtoMask { get; private set; }

        /// <summary>
        /// Mask of protocols to accept at the port (see <see cref="OutPortProtoMask"/>)
        /// </summary>
        public OutPortProtoMask? OutProtoMask { get; private set; }

        /// <summary>
        /// Port identifier. Valid identifiers are defined in <see cref="UbloxPortId"/>
        /// </summary>
        public byte? PortID { get; private set; }

        /// <summary>
        /// TX ready pin configuration for port (see <see cref="TxReadyConfig"/>)
        /// </summary>
        public short? TxReady { get; private set; }

        protected override bool OnPayloadReceived(List<byte> receivedPayload, ILogger logger)
        {
            // Fields are read up to offset 15, but 20 bytes are required before any of them is
            // set.
            if (receivedPayload == null || receivedPayload.Count < 20)
            {
                return false;
            }

            var payload = receivedPayload.ToArray();
            PortID = receivedPayload[0];
            // Bytes 4 to 7 are skipped here; the baud rate is at offset 8.
            TxReady = EndianAwareBitConverter.ToInt16(payload, 2, Endianness.LittleEndian);

            BaudRate = EndianAwareBitConverter.ToInt32(payload, 8, Endianness.LittleEndian);
            // Both masks are read as 16-bit little-endian values from offsets 12 and 14.
            InProtoMask = (InProtoMask) EndianAwareBitConverter.ToInt16(payload, 12, Endianness.LittleEndian);
            OutProtoMask = (OutPortProtoMask) EndianAwareBitConverter.ToInt16(payload, 14, Endianness.LittleEndian);
            return true;
        }
    }
}
