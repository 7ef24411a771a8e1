using System.Collections.Generic;
using SELVEREN.Common;
using SELVEREN.Common.Logging;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// Save config command that will save all configuration sections to
    /// permanent storage on the receiver
    /// </summary>
    public class SaveConfigCommand : ConfigureUbloxCommand
    {
        /// <summary>
        /// CFG-CFG is shared by save, load and reset; only the payload masks tell them apart.
        /// </summary>
        public const byte CfgCfgId = 0x09;
        /// <inheritdoc />
        public SaveConfigCommand() 
            : base(CfgCfgId, CreatePayload(), "CFG-CFG")
        {
        }

        /// <summary>
        /// Creates the byte payload to send
        /// </summary>
        /// <returns>Send payload as byte array</returns>
        private static byte[] CreatePayload()
        {
            // The three 4-byte masks are clear, save and load, each little-endian, followed by one
            // device-mask byte.
            List<byte> data = new List<byte>
            {
                0x00, 0x00, 0x00, 0x00, // clear mask: clear nothing
                0xFF, 0xFF, 0x00, 0x00, // save to all sections
                0x00, 0x00, 0x00, 0x00, // load mask: load nothing
                0x03                    // devices: 0x01 = BBR, 0x02 = Flash
            };

            return data.ToArray();
        }
    }

    /// <summary>
    /// Reset to defaults command
    /// </summary>
    public class ResetDefaultsCommand : ConfigureUbloxCommand
    {
        /// <inheritdoc />
        public ResetDefaultsCommand() 
            :base(SaveConfigCommand.CfgCfgId, CreatePayload(), "CFG-RESET-DEFAULTS")
        {
        }

        /// <summary>
        /// Creates the byte payload to send
        /// </summary>
        /// <returns>Send payload as byte array</returns>
        private static byte[] CreatePayload()
        {
            // The clear mask skips one bit in its low 16 bits (0xFBFF), so that section is not
            // cleared.
            List<byte> data = new List<byte>
            {
                0xFF, 0xFB, 0x00, 0x00, // clear all
                0x00, 0x00, 0x00, 0x00, // save nothing
                0xFF, 0xFF, 0x00, 0x00, // load all
                0x03                    // devices: 0x01 = BBR, 0x02 = Flash
            };

            return data.ToArray();
        }
    }

    
    /// <summary>
    /// Config command that will load all configuration sections from permanent storage to memory
    /// </summary>
    public class LoadConfigCommand : ConfigureUbloxCommand
    {
        /// <inheritdoc />
        public LoadConfigCommand() 
            : base(SaveConfigCommand.CfgCfgId, CreatePayload(), "CFG-CFG-LOAD")
        {
        }

        /// <summary>
        /// Creates the byte payload to send
        /// </summary>
        /// <returns>Send payload as byte array</returns>
        private static byte[] CreatePayload()
        {
            List<byte> data = new List<byte>
            {
                0x00, 0x00, 0x00, 0x00, // clear nothing
                0x00, 0x00, 0x00, 0x00, // save nothing
                0xFF, 0xFF, 0x00, 0x00, // load all
                0x03                    // devices: 0x01 = BBR, 0x02 = Flash
            };

            return data.ToArray();
        }
    }
}
