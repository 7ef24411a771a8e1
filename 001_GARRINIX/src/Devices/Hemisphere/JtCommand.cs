/*
 * Sends $JT and stores the reply. Field 0 goes into GpsEngine and every later field overwrites
 * GpsMode, so with more than two fields the last one wins.
 */
using SELVEREN.Common.Logging;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Hemisphere
{
    public class JtCommand : HemisphereAsciiCommand
    {
        public JtCommand()
            : base("JT", "$JT\r\n")
        {
        }

        public string GpsEngine { get; set; }
        public string GpsMode { get; set; }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            if (fieldIndex == 0)
            {
                GpsEngine = fieldData;
                return true;
            }

            GpsMode = fieldData;
            return true;
        }
    }
}
