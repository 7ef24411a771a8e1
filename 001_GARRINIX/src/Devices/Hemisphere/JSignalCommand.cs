/*
 * Builds and parses the JSIGNAL ASCII command, which queries or sets the signals the receiver
 * includes or excludes. The command text is "$JSIGNAL," plus INCLUDE or EXCLUDE, optionally
 * followed by a comma-separated signal list. Setters from WithInclude and WithExclude carry a
 * FixedResponse of "$>\r\n"; the query factories set none. For queries, OnFieldParsed turns reply
 * fields into the _response list that Response exposes. Type is read back from the command text,
 * so it always matches what was sent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SELVEREN.Common.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
    public class JSignalCommand : HemisphereAsciiCommand
    {
        public enum JSignalType
        {
            Include,
            Exclude
        }

        public enum JSignals
        {
            All,
            L1Ca,
            G1,
            E1Bc,
            B1
        }

        public const string CommandID = "JSIGNAL";

        private List<JSignals> _response = new List<JSignals>();

        protected JSignalCommand()
            : this("INCLUDE")
        {
        }

        /// <summary>
        /// Wraps the data into the full command text, e.g. "EXCLUDE" becomes
        /// "$JSIGNAL,EXCLUDE\r\n".
        /// </summary>
        protected JSignalCommand(string commandData)
            : base(CommandID, "$" + CommandID + "," + commandData + "\r\n")
        {
        }

        public JSignals[] Response
        {
            get { return _response?.ToArray(); }
        }

        public JSignalType Type
        {
            get
            {
                // Case-insensitive search for EXCLUDE anywhere in the command text; a null
                // AsciiCommand gives Include.
                if (AsciiCommand?.ToUpperInvariant().Contains("EXCLUDE") ?? false)
                {
                    return JSignalType.Exclude;
                }

                return JSignalType.Include;
            }
        }

        public static JSignalCommand ExcludeQuery()
        {
            return new JSignalCommand("EXCLUDE");
        }

        public static JSignalCommand IncludeQuery()
        {
            return new JSignalCommand();
        }

        public static JSignalCommand WithExclude(params JSignals[] signals)
        {
            var commandString = GetSignalString(signals);
            return new JSignalCommand("EXCLUDE," + commandString) { FixedResponse = "$>\r\n" };
        }

        public static JSignalCommand WithInclude(params JSignals[] signals)
        {
            var commandString = GetSignalString(signals);
            return new JSignalCommand("INCLUDE," + commandString) { FixedResponse = "$>\r\n" };
        }

        /// <summary>
        /// Joins signal names with commas and no leading comma, e.g. (G1, B1) gives "G1,B1", so
        /// WithExclude(G1, B1) sends "$JSIGNAL,EXCLUDE,G1,B1\r\n".
        /// </summary>
        private static string GetSignalString(JSignals[] signals)
        {
            var signalString = new StringBuilder();
            foreach (var signal in signals)
            {
                if (signalString.Length > 0)
                {
                    signalString.Append(",");
                }

                // Uppercasing the enum name, e.g. L1Ca to "L1CA", yields the same spellings that
                // OnFieldParsed matches.
                signalString.Append(signal.ToString().ToUpperInvariant());
            }

            return signalString.ToString();
        }

        #region HemisphereCommand overrides
        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            // Field 0 starts a fresh list, so repeated parses do not accumulate; a field 0 that
            // echoes the command type, such as "INCLUDE" for an include query, is consumed without
            // being added.
            if (_response == null || fieldIndex == 0)
            {
                _response = new List<JSignals>();
                if (fieldData.ToUpperInvariant() == Type.ToString().ToUpperInvariant())
                {
                    return true;
                }
            }

            // Unrecognised signal names are ignored rather than failing the parse.
            switch (fieldData?.ToUpperInvariant())
            {
                case "L1CA":
                    _response.Add(JSignals.L1Ca);
                    break;
                case "G1":
                    _response.Add(JSignals.G1);
                    break;
                case "E1BC":
                    _response.Add(JSignals.E1Bc);
                    break;
                case "B1":
                    _response.Add(JSignals.B1);
                    break;
                case "ALL":
                    _response.Add(JSignals.All);
                    break;
            }

            // Reports success only once at least one known signal has been collected, so an
            // unknown field before any known one returns false.
            return _response.Count > 0;
        }
        #endregion
    }
}
