using System;
using System.Collections.Generic;
using System.Linq;
using SELVEREN.Common.Logging;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// Polls the receiver version and details.
    /// </summary>
    public class PollRecieverVersionCommand : UbloxCommand
    {
        public const int MonVerMsgId = 0x04;

        /// <summary>
        /// Constructor.
        /// </summary>
        public PollRecieverVersionCommand() 
            : base("MON-VER", 0x0A, MonVerMsgId, 0, new byte[] {})
        {
            CommandAcknowledgementReplyType = UbloxResponse.MatchedCommandId;
            Timeout = TimeSpan.FromMilliseconds(3000);
        }

        /// <summary>
        /// Extention data
        /// </summary>
        public string[] ExtentionData { get; set; }

        /// <summary>
        /// Hardware version
        /// </summary>
        public string HardwareVersion { get; set; }

        /// <summary>
        /// Derived from the extention data.
        /// </summary>
        public UbloxReceiverType ReceiverType { get; set; }

        /// <summary>
        /// Software version
        /// </summary>
        public string SoftwareVersion { get; set; }

        /// <summary>
        /// Extracts a string from the given byte collection.
        /// </summary>
        /// <param name="data">Data to extract from</param>
        /// <param name="startIndex">First index to extract from</param>
        /// <param name="length">Number of bytes/chars to extract</param>
        /// <returns>Extracted string</returns>
        private static string ExtractString(IEnumerable<byte> data, int startIndex, int length)
        {
            // Each byte becomes one char, and padding NULs are trimmed from both ends, so a fully
            // zeroed field becomes an empty string.
            return new string(data.Skip(startIndex).Take(length).Select(c => (char) c).ToArray()).Trim('\0');
        }

        /// <summary>
        /// Determines the type of the receiver by using the extended data
        /// </summary>
        /// <param name="extentionData">Extended data section of some commands</param>
        /// <returns>Type of the receiver</returns>
        private static UbloxReceiverType GetReceiverType(string[] extentionData)
        {
            // try to find the MOD option. If present, it contains information about the receiver type.
            string[] mods = extentionData.Where(n => n.StartsWith("MOD")).ToArray();

            if (!mods.Any())
            {
                // don't know
                return UbloxReceiverType.Unknown;
            }

            string mod = mods.First();

            if (mod.Contains("M8N"))
            {
                return UbloxReceiverType.M8N;
            }

            if (mod.Contains("M8T"))
            {
                return UbloxReceiverType.M8T;
            }

            return UbloxReceiverType.Unknown;
        }

        /// <inheritdoc />
        protected override bool OnPayloadReceived(List<byte> receivedPayload, ILogger logger)
        {
            // The reply is 30 bytes of software version, 10 bytes of hardware version, then zero
            // or more 30-byte extension strings; 100 bytes gives two extensions.
            if (receivedPayload == null || receivedPayload.Count < 40 || (receivedPayload.Count  - 40) % 30 != 0)
            {
                return false;
            }

            int numberOfExtentionChunks = (receivedPayload.Count - 40) / 30;
            string softwareVersion = ExtractString(receivedPayload, 0, 30);
            string hardwareVersion = ExtractString(receivedPayload, 30, 10);

            string[] extentionData = new string[numberOfExtentionChunks];

            for (int i = 0; i < extentionData.Length; i++)
            {
                extentionData[i] = ExtractString(receivedPayload, 40 + 30 * i, 30);
            }

            SoftwareVersion = softwareVersion;
            HardwareVersion = hardwareVersion;
            ExtentionData = extentionData;

            ReceiverType =  GetReceiverType(extentionData);

            logger.InfoFormatted("Receiver type: {0} SWVer: {1} HWVer: {2}", ReceiverType, SoftwareVersion, HardwareVersion);
            return true;
        }
    }
}
