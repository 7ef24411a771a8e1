/*
 * Builds a JBAUD command that starts at 115200 and is changed fluently by AtRate and ForPort. Each
 * of these rebuilds the command text and the expected "$>" echo. No reply is expected, and no
 * reply fields are parsed.
 */
using SELVEREN.Common.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class JBaudCommand : HemisphereAsciiCommand
    {
        public JBaudCommand() : base("JBAUD", "$JBAUD," + 115200 + "\r\n")
        {
            Rate = BaudRate.B115200;
            HasReply = false;
        }

        public string PortName { get; protected set; }

        public BaudRate Rate { get; protected set; }

        public JBaudCommand AtRate(BaudRate rate)
        {
            Rate = rate;
            UpdateCommand();
            return this;
        }

        public JBaudCommand ForPort(string portName)
        {
            PortName = portName;
            UpdateCommand();
            return this;
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            return false;
        }

        /// <summary>
        /// Writes the numeric value of Rate and appends the port only when one is set. With a rate
        /// value of 19200 and port "A", the command becomes "$JBAUD,19200,A\r\n" and FixedResponse
        /// becomes "$&gt;JBAUD,19200,A\r\n".
        /// </summary>
        private void UpdateCommand()
        {
            // $JBAUD [,<baud rate>[,<port]]<CR><LF>
            // sample: $JBAUD,19200<CR><LF>
            var result = CommandId + "," + ((int)Rate) + "\r\n";
            if (!string.IsNullOrEmpty(PortName))
            {
                result = CommandId + "," + ((int)Rate) + "," + PortName + "\r\n";
            }

            UpdateCommand("$" + result);
            FixedResponse = "$>" + result;
        }
    }
}
