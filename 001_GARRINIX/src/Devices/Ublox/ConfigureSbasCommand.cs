using SELVEREN.Common;
using System.Collections.Generic;

namespace GARRINIX.Devices.Ublox
{
    /* Documentation from Ublox data stream specification as follows:
        Satellite Based Augmentation System (SBAS) is a system that supports wide area or regional augmentation through geostationary satellites that broadcast the augmentation information via L1 C/A code on the same frequency as the GPS satellites.
        The concept of operation is to use a ranging signal and data transmitter in a geostationary satellite as a GPS-like satellite.
        The SBAS space segment is transparent to the receiver, and users need little to no equipment or software changes in their receiver to make use of SBAS.

        The SBAS configuration (CFG-SBAS) message can be used to disable the use of SBAS integrity information.
        The defaults are to allow SBAS use and range corrections (but to disable the use of the SBAS integrity information).
        By default, SBAS GEOs are automatically scanned in the bands S125, S131 and S135 (EGNOS).
        No other information such as PRN numbers are needed for the operation in the regions currently covered, that is, the U.S. (WAAS), Europe (EGNOS) and Japan (MSAS).

        In other regions it is recommended to disable auto-scan using the SBAS configuration (CFG-SBAS) message and enable the SBAS GEOs manually with the SBAS satellite search (CFG-SBAS-SEARCH).
        Receivers running the ROM version of the u-blox firmware do not support the use of the SBAS integrity information, but can use the SBAS differential corrections for wide area differential correction service.
        The installation files for FLASH versions include a list of SBAS satellites covering the coverage regions of all operational SBAS systems, which, similarly to the ROM version, allows to use the corrections but not the SBAS integrity data.

        If SBAS is enabled, the SBAS Status (NAV-SBAS) message outputs information about the SBAS satellites currently used for navigation, including the ones used only for differential corrections and the ones used for ranging.
    */
    public class ConfigureSbasCommand : ConfigureUbloxCommand
    {
        /// <summary>
        /// Message identifier of CFG-SBAS within the configuration class.
        /// </summary>
        public const byte CfgSbasId = 0x16;

        /// <summary>
        /// Initializes a new instance of the ConfigureSbasCommand class.
        /// </summary>
        /// <param name="enabled">SBAS automatic scanning enabled.</param>
        /// <param name="usage">Bit mask, for each service if it is used as range source and/or for corrections. When all SBAS is disabled, the  Use SBAS for corrections and  Use SBAS for integrity flags have no effect.</param>
        /// <param name="maxSbas">Maximum number of SBAS prioritized tracking channels.</param>
        /// <param name="scanMode2">SBAS PRN search mask bits 63:32</param>
        /// <param name="scanMode1">SBAS PRN search mask bits 31:0</param>
        public ConfigureSbasCommand(bool enabled, SbasUsage usage, byte maxSbas, byte scanMode2, uint scanMode1) : base(CfgSbasId, GetPayload(enabled, usage, maxSbas, scanMode2, scanMode1), "CFG-SBAS")
        {
        }

        /// <summary>
        /// Gets the payload for the command.
        /// </summary>
        /// <param name="enabled">SBAS automatic scanning enabled.</param>
        /// <param name="usage">Bit mask, for each service if it is used as range source and/or for corrections. When all SBAS is disabled, the  Use SBAS for corrections and  Use SBAS for integrity flags have no effect.</param>
        /// <param name="maxSbas">Maximum number of SBAS prioritized tracking channels.</param>
        /// <param name="scanMode2">SBAS PRN search mask bits 63:32</param>
        /// <param name="scanMode1">SBAS PRN search mask bits 31:0</param>
        public static byte[] GetPayload(bool enabled, SbasUsage usage, byte maxSbas, byte scanMode2, uint scanMode1)
        {
            // The four config bytes come in this fixed order, followed by the 32-bit scan mask;
            // the total payload is eight bytes.
            List<byte> bytes = new List<byte>
            {
                (byte) (enabled ? 0x1 : 0x0),
                (byte) usage,
                maxSbas,
                scanMode2
            }; // config bytes
            bytes.AddRange(EndianAwareBitConverter.GetBytes(scanMode1)); // scan bytes
            return bytes.ToArray();
        }
    }
}
