using System;
using System.Collections.Generic;
using SELVEREN.Common;
using SELVEREN.Common.Logging;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// Polls the navigation engine settings from the receiver.
    /// </summary>
    public class PollNavigationEngineSettingsCommand : ConfigureUbloxCommand
    {
        public const byte CfgNav5 = 0x24;

        /// <summary>
        /// Constructor.
        /// </summary>
        public PollNavigationEngineSettingsCommand() 
            : base(CfgNav5, new byte[] {}, "POLL-NAV5")
        {
            CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
        }

        /// <summary>
        /// Platform where the receiver is expected to be running on
        /// </summary>
        public UbloxPlatform? DynModel { get; set; }
        
        /// <summary>
        /// Position fixing mode for the receiver
        /// </summary>
        public PositionFixingMode? FixMode { get; set; }

        /// <summary>
        /// Minimum elevation for the receiver
        /// </summary>
        public sbyte? MinElevation { get; set; }

        /// <summary>
        /// Static hold distance threshold (before quitting static hold)
        /// </summary>
        public ushort? StaticHoldDistance { get; private set; }

        /// <summary>
        /// Static hold speed threshold
        /// </summary>
        public byte? StaticHoldThreshold { get; private set; }
        /// <inheritdoc />
        protected override bool OnPayloadReceived(List<byte> receivedPayload, ILogger logger)
        {
            if (receivedPayload.Count < 36)
            {
                return false;
            }

            // The first two bytes form a little-endian mask, and only fields whose bit is set are
            // read; the rest stay null.
            Nav5Bitfield validMasks = (Nav5Bitfield) EndianAwareBitConverter.ToUInt16(receivedPayload.ToArray(), 0, Endianness.LittleEndian);

            // Every Nav5Bitfield member must have a case below, otherwise a set bit throws.
            foreach (var value in Enum.GetValues(typeof(Nav5Bitfield)))
            {
                Nav5Bitfield bitValue = (Nav5Bitfield) value;

                if (!validMasks.HasFlag(bitValue))
                {
                    continue;
                }

                switch (bitValue)
                {
                    case Nav5Bitfield.DrLim:
                        // not used for devices without dead reckoning
                        break;
                    case Nav5Bitfield.PosMask:
                        // not supported
                        break;
                    case Nav5Bitfield.TimeMask:
                        // not supported
                        break;
                    case Nav5Bitfield.DgpsMask:
                        // not supported
                        break;
                    case Nav5Bitfield.CnoThreshold:
                        // not supported 
                        break;
                    case Nav5Bitfield.Utc:
                        // not supported
                        break;
                    case Nav5Bitfield.DynModel:
                        DynModel = (UbloxPlatform) receivedPayload[2];
                        break;
                    case Nav5Bitfield.MinEl:
                        // The raw byte is reinterpreted as signed, so bytes above 127 read as
                        // negative elevations.
                        MinElevation = unchecked((sbyte) receivedPayload[12]);
                        break;
                    case Nav5Bitfield.PosFixMode:
                        FixMode = (PositionFixingMode) receivedPayload[3];
                        break;
                    case Nav5Bitfield.StaticHoldMask:
                        StaticHoldThreshold = receivedPayload[22];
                        // Offset 28 is read although the length check only guarantees 36 bytes;
                        // both offsets fall inside that.
                        StaticHoldDistance = EndianAwareBitConverter.ToUInt16(receivedPayload.ToArray(), 28, Endianness.LittleEndian);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            
            return true;
        }
    }
}
