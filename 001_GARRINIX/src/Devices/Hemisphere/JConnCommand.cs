/*
 * Builds a JCONN command that either joins the two given ports or sends the X argument. It marks
 * the command as having no reply and rejects any field the base parser reports.
 */
using SELVEREN.Common.Logging;
using GARRINIX.Devices.Hemisphere;

namespace GARRINIX.Devices.Hemisphere
{
    public class JConnCommand : HemisphereAsciiCommand
    {
        public JConnCommand(string portA, string portB) : base("JCONN", "$JCONN," + portA + "," + portB + "\r\n")
        {
            HasReply = false;
        }

        public JConnCommand() : base("JCONN", "$JCONN,X\r\n")
        {
            HasReply = false;
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            return false;
        }
    }
}
