using System;
using System.Collections.Generic;
using SELVEREN.Common.Logging;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// Polls the GNSS system configuration from the receiver
    /// </summary>
    public class PollGnssSystemConfigurationCommand : ConfigureUbloxCommand
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public PollGnssSystemConfigurationCommand() 
            : base(GnssSystemConfigurationCommand.CfgGnssId, new byte[] {}, "POLL-GNSS")
        {
            CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
        }

        /// <summary>
        /// List containing the configuration of each GNSS system
        /// </summary>
        public ICollection<GnssSystemConfigBlock> ConfigBlocks { get; private set; }
        
        /// <summary>
        /// Message Version (0x00 for this version)
        /// </summary>
        public byte? MessageVersion { get; private set; }

        /// <summary>
        /// Number of configuration blocks following
        /// </summary>
        public byte? NumberOfConfigurationBlocks { get; private set; }

        /// <summary>
        /// Number of tracking channels available in HW
        /// </summary>
        public byte? NumberOfTrackingChannelsAvailable { get; private set; }

        /// <summary>
        /// Number of tracking channels to use. Can be less than the number available.
        /// </summary>
        public byte? NumberOfTrackingChannelsToUse { get; private set; }

        /// <inheritdoc />
        protected override bool OnPayloadReceived(List<byte> receivedPayload, ILogger logger)
        {
            const int sizeOfGnnsBlock = 8;

            // The four header bytes are required; any configuration blocks are optional.
            if (receivedPayload == null || receivedPayload.Count < 4)
            {
                return false;
            }

            // first four bytes represent version and number of blocks etc. 
            // after that, each 8 bytes represents a single GNSS system's configuration
            MessageVersion = receivedPayload[0];
            NumberOfTrackingChannelsAvailable = receivedPayload[1];
            NumberOfTrackingChannelsToUse = receivedPayload[2];
            NumberOfConfigurationBlocks = receivedPayload[3];

            List<GnssSystemConfigBlock> configBlocks = new List<GnssSystemConfigBlock>();

            // start to read individual GNSS configuration blocks. 
            // Offset 4 in the array contains the first block
            for (int i = 0; i < NumberOfConfigurationBlocks; i++)
            {
                // Each block spans 8 bytes starting at offset 4, so block 2 (i = 2) starts at 4 +
                // 16 = 20. Bytes 7 and 9 of each block are never read.
                GnssSystemConfigBlock configBlock = new GnssSystemConfigBlock(
                    receivedPayload[4 + i * sizeOfGnnsBlock],       // gnss id
                    receivedPayload[5 + i * sizeOfGnnsBlock],       // reserved tracking channels
                    receivedPayload[6 + i * sizeOfGnnsBlock],       // max tracking channels
                    receivedPayload[8 + i * sizeOfGnnsBlock] > 0,   // enable (not 0 == true)
                    receivedPayload[10 + i *sizeOfGnnsBlock]);      // signal configuration mask

                logger.DebugFormatted("GNSS system: {0} Max Ch: {1} Min Ch : {2} enabled: {3} mask: {4}",
                    configBlock.GnssId,
                    configBlock.MaxTrackingChannels,
                    configBlock.ReservedTrackingChannels,
                    configBlock.Enable,
                    configBlock.SigCfgMask);

                configBlocks.Add(configBlock);
            }

            ConfigBlocks = configBlocks;

            return true;
        }
    }
}
