/*
 * Sends JOFF, adding the ALL argument when all is true, expects the "$>" reply, and rejects any
 * reply field.
 */
using SELVEREN.Common.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class JOffCommand : HemisphereAsciiCommand
    {
        public JOffCommand(bool all) : base("JOFF", "$JOFF" + (all ? ",ALL" : string.Empty) + "\r\n")
        {
            FixedResponse = "$>\r\n";
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            return false;
        }
    }
}
