/*
 * Builds a JASC command that turns on an NMEA message at a given update rate, optionally for
 * another port or a named port. The command ID already carries "JASC," plus the message name, so
 * UpdateCommand rebuilds the text from the ID, the rate and the port suffix. Every constructor
 * expects the fixed "$>" reply, and no reply fields are parsed.
 */
using SELVEREN.Common.Logging;
using System;

namespace GARRINIX.Devices.Hemisphere
{
    public class JascCommand : HemisphereAsciiCommand
    {
        public JascCommand(string message, ReceiverUpdateRates rate)
            : base("JASC," + message, "$JASC," + message + "," + rate.AsHemisphereString() + "\r\n")
        {
            Rate = rate;
            this.FixedResponse = "$>\r\n";
        }

        /// <summary>
        /// The sentence name is "GP" plus the upper-cased enum name, at rate 1.
        /// </summary>
        public JascCommand(HemisphereNmeaSentences nmeaString)
            : base("JASC,GP" + nmeaString.ToString().ToUpperInvariant(), "$JASC,GP" + nmeaString.ToString().ToUpperInvariant() + ",1\r\n")
        {
            this.FixedResponse = "$>\r\n";
            Rate = ReceiverUpdateRates.One;
        }

        public JascCommand(string talker, string nmeaString)
            : base("JASC," + talker + nmeaString, "$JASC," + talker + nmeaString + ",1\r\n")
        {
            this.FixedResponse = "$>\r\n";
            Rate = ReceiverUpdateRates.One;
        }

        public bool IsForOtherPort
        {
            get;
            protected set;
        }

        public string PortName
        {
            get;
            protected set;
        }

        public ReceiverUpdateRates Rate
        {
            get;
            // Setting Rate directly does not change the command text until UpdateCommand runs, for
            // example through AtRate.
            set;
        }

        public JascCommand AtRate(ReceiverUpdateRates rate)
        {
            Rate = rate;
            return UpdateCommand();
        }

        public JascCommand ForOtherPort(bool isforOtherPort)
        {
            IsForOtherPort = isforOtherPort;
            return UpdateCommand();
        }

        public JascCommand ForPort(String portName)
        {
            PortName = portName;
            return UpdateCommand();
        }

        public JascCommand UpdateCommand()
        {
            var rateString = Rate.AsHemisphereString();
            // A named port takes precedence over ",OTHER". For ID "JASC,GPGGA" and port "B", the
            // text becomes "$JASC,GPGGA," + rate string + ",B\r\n".
            var isOtherPort = IsForOtherPort ? ",OTHER" : String.Empty;
            if (!String.IsNullOrEmpty(PortName))
            {
                isOtherPort = "," + PortName;
            }

            UpdateCommand("$" + CommandId + "," + rateString + isOtherPort + "\r\n");
            return this;
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            return false;
        }
    }
}
