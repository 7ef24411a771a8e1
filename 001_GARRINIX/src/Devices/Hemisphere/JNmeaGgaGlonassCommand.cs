/*
 * Sends JNMEA,GGAALLGNSS with a YES or NO argument and expects the "$>" reply. A YES or NO reply
 * field updates IncludeFullGnssInfo, which rebuilds the command text, and other fields are
 * rejected.
 */
using SELVEREN.Common.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class JNmeaGgaGlonassCommand : HemisphereAsciiCommand
    {
        public const string CommandKey = "JNMEA,GGAALLGNSS";
        private bool _includeFullGnssInfo;

        /// <summary>
        /// This form sends an empty argument and leaves the flag false until it is set.
        /// </summary>
        public JNmeaGgaGlonassCommand() : base(CommandKey, "$" + CommandKey + ",\r\n")
        {
            FixedResponse = "$>\r\n";
        }

        public JNmeaGgaGlonassCommand(bool includeFullGnssInfo) : base(CommandKey, GetCommand(includeFullGnssInfo))
        {
            // The base already received the same text; the setter stores the flag and rebuilds
            // identical text.
            IncludeFullGnssInfo = includeFullGnssInfo;
            FixedResponse = "$>\r\n";
        }

        public bool IncludeFullGnssInfo
        {
            get { return _includeFullGnssInfo; }
            set
            {
                _includeFullGnssInfo = value;
                UpdateCommand(GetCommand(_includeFullGnssInfo));
            }
        }

        private static string GetCommand(bool includeFullGnssInfo)
        {
            return "$" + CommandKey + "," + (includeFullGnssInfo ? "YES" : "NO") + "\r\n";
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            // Matching is case-sensitive; empty, null or other values return false.
            if (string.IsNullOrEmpty(fieldData)) return false;

            if (fieldData == "YES")
            {
                IncludeFullGnssInfo = true;
                return true;
            }

            if (fieldData == "NO")
            {
                IncludeFullGnssInfo = false;
                return true;
            }

            return false;
        }
    }
}
