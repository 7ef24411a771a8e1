/*
 * Builds the CFG-GNSS configuration command from a tracking-channel count and any number of
 * per-constellation blocks. The same file also defines a MON-GNSS command whose payload is empty.
 */
namespace GARRINIX.Devices.Ublox
{
    using System.Collections.Generic;

    public class GnssSystemConfigurationCommand : ConfigureUbloxCommand
    {
        #region Fields

        public const byte CfgGnssId = 0x3E;

        #endregion

        #region Constructors

        /// <summary>
        /// The payload comes from the static CreatePayload because it has to exist before the base
        /// constructor runs.
        /// </summary>
        public GnssSystemConfigurationCommand(byte numTrkChUse, params GnssSystemConfigBlock[] configBlocks) : base(CfgGnssId, CreatePayload(numTrkChUse,configBlocks), "CFG-GNSS")
        {
            CommandAcknowledgementReplyType = UbloxResponse.StandardAcknowledgement;
        }

        #endregion

        #region Methods

        private static byte[] CreatePayload(byte numTrkChUse, GnssSystemConfigBlock[] configBlocks)
        {
            // The header is four bytes: the version, numTrkChUse written twice, then the block
            // count, which wraps past 255 blocks.
            var payload = new List<byte>
            {
                0,                // Version - always 0 for this version of the protocol
                numTrkChUse,
                numTrkChUse,
                (byte) configBlocks.Length
            };

            // Each block adds eight bytes, so two blocks give a payload of 4 + 2 × 8 = 20 bytes.
            foreach (var configBlock in configBlocks)
            {
                payload.Add((byte)configBlock.GnssId);
                payload.Add(configBlock.ReservedTrackingChannels);
                payload.Add(configBlock.MaxTrackingChannels);
                payload.Add(0);
                // Enable is stored as 1 or 0 in the fifth byte of the block.
                payload.Add((byte)(configBlock.Enable ? 1 : 0));
                payload.Add(0);
                payload.Add(configBlock.SigCfgMask);
                // The signal mask fills the flags field's third byte; its last byte is reserved.
                payload.Add(0);
            }

            return payload.ToArray();
        }

        #endregion
    }

    public class MonGnssCommand : UbloxCommand
    {
        #region Constructors

        public MonGnssCommand() : base("MON-GNSS", 0x0A, 0x28, 0, new byte[0])
        {

        }

        #endregion
    }
}
