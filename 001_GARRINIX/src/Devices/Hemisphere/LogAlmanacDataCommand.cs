/*
 * Requests GP ALM output through the JASC command base with HasReply set. Parsing any reply field
 * throws NotSupportedException.
 */
using System;
using SELVEREN.Common.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class LogAlmanacDataCommand : JascCommand
    {
        public LogAlmanacDataCommand()
            : base("GP", "ALM")
        {
            HasReply = true;
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            throw new NotSupportedException();
        }
    }
}
