using System;
using System.Collections.Generic;
using SELVEREN.Common;
using SELVEREN.Common.Logging;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// Command that is used to query SBAS stettings from the receiver
    /// </summary>
    public class PollSbasCommand : ConfigureUbloxCommand
    {
        /// <inheritdoc />
        public PollSbasCommand() 
            : base(ConfigureSbasCommand.CfgSbasId, new byte[] {}, "POLL-SBAS")
        {
            CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
        }

        /// <summary>
        /// Indicates if the receiver shall scan all PRNs in next mask.
        /// Will be null if receiver doesn't support this scan method.
        /// </summary>
        public bool? AutoScan { get; private set; }
        
        /// <summary>
        /// Receiver will use SBAS GNSS for ranging?
        /// </summary>
        public bool? Enabled { get; private set; }

        /// <summary>
        /// Maximum number of SBAS PRNs receiver can track
        /// </summary>
        public int? MaxSBASTracking { get; private set; }

        /// <summary>
        /// Scan mode 1.
        /// </summary>
        public uint? ScanMode1 { get; private set; }

        /// <summary>
        /// Scan mode 2.
        /// </summary>
        public byte? ScanMode2 { get; private set; }

        /// <summary>
        /// List of all SBAS PRNs receiver is able to scan
        /// </summary>
        public ICollection<int> ScannedPrns { get; private set; }

        /// <summary>
        /// Defines how the information is used by the module
        /// </summary>
        public SbasUsage? Usage { get; private set; }

        /// <inheritdoc />
        protected override bool OnPayloadReceived(List<byte> receivedPayload, ILogger logger)
        {
            if (receivedPayload == null || receivedPayload.Count < 8)
            {
                return false;
            }

            // Only bit 0 of the mode byte is read here.
            Enabled = receivedPayload[0].IsBitSet(0);
            Usage = (SbasUsage) receivedPayload[1];
            MaxSBASTracking = receivedPayload[2];
            List<int> prns = new List<int>();
            
            // These names look swapped: the 7 bits of byte 3 map to PRN 152 to 158, and the 32
            // bits of scan mode 1 map to PRN 120 to 151.
            const int ScanMode1StartPrn = 152;
            const byte ScanMode2StartPrn = 120;

            int currentPrn = ScanMode1StartPrn;

            ScanMode2 = receivedPayload[3];

            for (int i = 0; i < 7; i++)
            {
                // For example, 0x05 adds PRNs 152 and 154.
                if (ScanMode2.Value.IsBitSet(i))
                {
                    prns.Add(currentPrn);
                }

                currentPrn += 1;
            }

            ScanMode1 = EndianAwareBitConverter.ToUInt32(receivedPayload.ToArray(), 4, Endianness.LittleEndian);

            currentPrn = ScanMode2StartPrn;

            for (int i = 0; i < 32; i++)
            {
                bool isSet = (ScanMode1.Value >> i & 1) != 0;

                if (isSet)
                {
                    prns.Add(currentPrn);
                }

                currentPrn += 1;
            }

            // Both masks zero means auto-scan; if no PRN is listed the value stays null, though
            // that case is already covered by the first branch.
            if (ScanMode1 == 0 && receivedPayload[3] == 0)
            {
                AutoScan = true;
            }
            else if (prns.Count > 0)
            {
                AutoScan = false;
            }

            ScannedPrns = prns;
            return true;
        }
    }
}
