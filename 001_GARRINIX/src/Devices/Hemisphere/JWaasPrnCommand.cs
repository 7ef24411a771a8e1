/*
 * Queries or sets the SBAS PRN selection with $JWAASPRN. Setting Mode rebuilds the command text
 * from the PRN list of the matching SbasCluster. Parsing a reply collects PRN codes into
 * CurrentPrnCodes and infers _mode from them. That inferred mode is written to the field directly,
 * so the command text is not rebuilt. On every character, ProcessChar chooses the expected
 * FixedResponse by checking whether the current command is longer than the bare query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SELVEREN.Common.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
    public class JWaasPrnCommand : HemisphereAsciiCommand
    {
        #region Overrides of HemisphereCommand
        /// <summary>
        /// Bare query text; ProcessChar also uses its length as the baseline for telling a query
        /// from a set command.
        /// </summary>
        private const string AsciiCommand = "$JWAASPRN\r\n";
        public const string ID = "JWAASPRN";
        private SBAS _mode;

        public JWaasPrnCommand() : base(ID, AsciiCommand)
        {
            Timeout = TimeSpan.FromSeconds(2);
        }
        
        public List<String> CurrentPrnCodes { get; set; } = new List<String>();

        public SBAS Mode
        {
            get { return _mode; }
            set 
            {
                _mode = value;
                // Going through the setter keeps the command text in step with the mode, unlike
                // the direct _mode writes during parsing.
                UpdateCommandMode();
            }
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            // Finds every cluster whose PRN list contains this field. The mode is taken only when
            // exactly one cluster matches, so a PRN found in no cluster or in several leaves _mode
            // unchanged.
            var clusterQuery = SbasCluster.SbasClusters.Where(cluster => cluster.PrnCodes.Contains(fieldData));
            var sbasClusters = clusterQuery as SbasCluster[] ?? clusterQuery.ToArray();
            var count = sbasClusters.Count();
            // AUTO and duplicate codes are kept out of the list, e.g. fields "120","120" store one
            // entry.
            if (!fieldData.Contains("AUTO") && !CurrentPrnCodes.Contains(fieldData))
            {
                CurrentPrnCodes.Add(fieldData);
            }
            if (fieldData.Equals("AUTO"))
            {
                _mode = SBAS.Auto;
            }
            else if (count==1) 
            {
                _mode = sbasClusters.First().SbasCode;
            }
            
            // "0" means None only if every collected code is "0": replies "0","0" give None, but
            // "0" after a real PRN keeps the earlier mode.
            if (fieldData.Equals("0"))
            {
                if (CurrentPrnCodes.All(s => s == "0"))
                {
                    _mode = SBAS.None;
                }
            }

            return true;
        }

        protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
        {
            // If ToString() plus CRLF is longer than "$JWAASPRN\r\n", the command carries
            // arguments and "$>\r\n" is expected; otherwise FixedResponse is cleared so reply
            // fields are parsed.
            var replyString = this.ToString() + "\r\n";
            if (replyString.Length > AsciiCommand.Length)
            {
                FixedResponse = "$>\r\n";
            }
            else
            {
                FixedResponse = String.Empty;
            }
            return base.ProcessChar(ch, args);
        }
        #endregion

        /// <summary>
        /// Example: Auto builds "$JWAASPRN,AUTO\r\n" and None builds "$JWAASPRN,0\r\n". A named
        /// system appends each of its cluster's PRN codes. First throws if no cluster carries that
        /// code, and any other SBAS value throws ArgumentOutOfRangeException.
        /// </summary>
        private void UpdateCommandMode()
        {
            var commandBuilder = new StringBuilder();
            commandBuilder.Append("$JWAASPRN");

            switch (_mode)
            {
                case SBAS.Auto:
                    commandBuilder.Append(",AUTO");
                    break;
                case SBAS.EGNOS:
                case SBAS.GAGAN:
                case SBAS.MSAS:
                case SBAS.SDCM:
                case SBAS.WAAS:
                    var prnCodes = SbasCluster.SbasClusters.First(cluster => cluster.SbasCode == _mode).PrnCodes;
                    foreach (var code in prnCodes)
                    {
                        commandBuilder.Append("," + code);
                    }
                    break;
                case SBAS.None:
                    commandBuilder.Append(",0");
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            commandBuilder.Append("\r\n");
            UpdateCommand(commandBuilder.ToString());
        }
    }
}
