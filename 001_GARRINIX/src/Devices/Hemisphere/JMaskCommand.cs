/*
 * Sends JMASK with a value that starts at 5 and expects the "$>" reply. Setting Value rebuilds the
 * command text, and a reply's first field is written back through Value.
 */
using System;
using SELVEREN.Common.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class JMaskCommand : HemisphereAsciiCommand
    {
        private int _value;

        public JMaskCommand() : base("JMASK", "$JMASK,5\r\n")
        {
            _value = 5;
            FixedResponse = "$>\r\n";
        }

        public int Value
        {
            get { return _value; }
            set
            {
                _value = value;
                UpdateCommand("$" + CommandId + "," + _value + "\r\n");
            }
        }

        public JMaskCommand WithValue(int value)
        {
            Value = value;
            return this;
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            if (fieldIndex == 0)
            {
                // Convert.ToInt32 throws on non-numeric text; fields after the first are rejected.
                Value = Convert.ToInt32(fieldData);
                return true;
            }

            return false;
        }
    }
}
