/*
 * Sends JSHOW followed by JK and gathers the receiver's multi-line configuration reply into lists
 * of JshowResponse values grouped by JshowType. Each line's first field picks the type from the
 * upper-case enum names, and later fields become that line's values. A completed line is turned
 * into Handled and the field index is reset, so parsing continues line by line. The first failed
 * command id after handled data marks the command done, and TryParse then reports
 * CompleteWithRemainder. ReceiveTime keeps the earliest time estimated across the lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SELVEREN.Common.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    /// Values of one JSHOW line in arrival order, tagged with that line's type.
    /// </summary>
    public class JshowResponse
    {
        private readonly List<string> _data;

        public JshowResponse(JshowCommand.JshowType type)
        {
            Type = type;
            _data = new List<string>();
        }

        public IList<string> Data => _data;

        public JshowCommand.JshowType Type { get; }

        public double GetDouble(int index)
        {
            return Convert.ToDouble(Data[index], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unlike GetDouble, this uses the current culture.
        /// </summary>
        public int GetInt(int index)
        {
            return Convert.ToInt32(Data[index]);
        }

        /// <summary>
        /// For example, type Baud with values "19200" and "A" gives "Baud-19200, A", because the
        /// trailing comma and space are trimmed away.
        /// </summary>
        public override string ToString()
        {
            var allData = string.Empty;
            foreach (var d in Data) allData += d + ", ";
            return string.Format("{0}-{1}", Type, allData.Trim().TrimEnd(','));
        }
    }

    public class JshowCommand : HemisphereAsciiCommand
    {
        public const string ID = "JSHOW";
        private bool _completeCommand;
        private bool _hasHandledData;
        /// <summary>
        /// Keys are upper-case enum names such as "BAUD" and "THISPORT", matched case-sensitively
        /// against a line's first field.
        /// </summary>
        private readonly Dictionary<string, JshowType> _mappings = new Dictionary<string, JshowType>();

        public JshowCommand() : base(ID, "$JSHOW\r\n$JK\r\n")
        {
            foreach (var val in Enum.GetValues(typeof(JshowType)).Cast<JshowType>())
                _mappings.Add(val.ToString().ToUpperInvariant(), val);

            Timeout = TimeSpan.FromSeconds(2);
        }

        public bool Expired { get; set; }

        public DateTime? ReceiveTime { get; private set; }

        /// <summary>
        /// Null until the first value field has been parsed.
        /// </summary>
        public IReadOnlyDictionary<JshowType, List<JshowResponse>> Response => InternalResponseData;

        protected JshowResponse CurrentData { get; private set; }

        protected JshowType CurrentType { get; private set; }

        private Dictionary<JshowType, List<JshowResponse>> InternalResponseData { get; set; }

        /// <summary>
        /// Keeps Baud entries that have a single value or whose second value equals thisPort, then
        /// casts the first value of the first match. For entries ("9600","A") and ("19200","B")
        /// with port "B", the result is 19200. With no match, FirstOrDefault gives the enum's zero
        /// value; with no Baud entries at all, the result is Unspecified.
        /// </summary>
        protected internal static BaudRate GetBaudRate(IReadOnlyDictionary<JshowType, List<JshowResponse>> response, string thisPort)
        {
            if (response.ContainsKey(JshowType.Baud))
            {
                var baudData = response[JshowType.Baud];
                var baudConfigurations = baudData.Where(baudConfig => baudConfig.Data.Count == 1 || 
                    (baudConfig.Data.Count == 2 && baudConfig.Data[1] == thisPort));
                return baudConfigurations.Select(baudConfig => (BaudRate) baudConfig.GetInt(0)).FirstOrDefault();
            }
            else
            {
                return BaudRate.Unspecified;
            }
        }

        public override void Send(IGnssReceiver receiver)
        {
            // The JK handler is set up before the request goes out; a receiver of any other type
            // makes the cast throw.
            var hemisphereReceiver = (HemisphereReceiver)receiver;
            hemisphereReceiver.SetupCommandHandler(HemisphereCommands.JkCommand);
            base.Send(receiver);
        }

        public override ParseResult TryParse(ReceiverReplyArgs args)
        {
            var result = base.TryParse(args);

            // Nothing in this class clears _completeCommand, so once it is set every later call
            // reports CompleteWithRemainder.
            if (_completeCommand) result = ParseResult.CompleteWithRemainder;
            return result;
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            if (fieldIndex == 0)
            {
                if (_mappings.ContainsKey(fieldData))
                {
                    CurrentType = _mappings[fieldData];
                    return true;
                }
                logger.WarnFormatted("Unsupported JSHOW type {0}", fieldData);
                return false;
            }

            if (InternalResponseData == null) InternalResponseData = new Dictionary<JshowType, List<JshowResponse>>();
            // A line's values are committed when the next line's first value arrives, so the last
            // line stays in CurrentData until ProcessChar commits it.
            if (fieldIndex == 1 && CurrentData != null) AddResponseData();
            if (CurrentData == null) CurrentData = new JshowResponse(CurrentType);
            CurrentData.Data.Add(fieldData);
            switch (CurrentType)
            {
                // Values of an Unknown line are still stored, but the field is reported as
                // rejected.
                case JshowType.Unknown:
                    return false;

                default:
                    return true;
            }
        }

        protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
        {
            var result = base.ProcessChar(ch, args);

            if (result == ParseResult.Complete || result == ParseResult.CompleteWithRemainder)
            {
                // The receive time is now minus GetCurrentElapsed, and only an earlier estimate
                // replaces the stored one.
                var now = DateTime.Now;
                var receiveTime = now.Subtract(GetCurrentElapsed());
                if (ReceiveTime == null || receiveTime < ReceiveTime) ReceiveTime = receiveTime;
                _hasHandledData = true;
                result = ParseResult.Handled;
                // Resetting the state, the buffer and the field index lets the next line start as
                // a fresh JSHOW line.
                State = ParseState.None;
                args.Logger.DebugFormatted("Handled JSHOW data {0}", GetResponseString().Trim());
                ResponseData.Clear();
                ResetFieldIndex();
            }
            else if (result == ParseResult.FailedCommandId && _hasHandledData)
            {
                // A failed command id after at least one handled line marks the end of the JSHOW
                // block; handling that line already set ReceiveTime.
                var now = DateTime.Now;
                var receiveTime = now.Subtract(GetCurrentElapsed());
                if (receiveTime < ReceiveTime) ReceiveTime = receiveTime;
                _completeCommand = true;

                if (CurrentData != null && CurrentData.Data.Count > 0)
                {
                    args.Logger.DebugFormatted("Handled JSHOW data {0}", GetResponseString().Trim());
                    AddResponseData();
                }
            }

            return result;
        }

        /// <summary>
        /// Needs InternalResponseData and CurrentData to be set; clearing CurrentData makes the
        /// next value start a new entry.
        /// </summary>
        private void AddResponseData()
        {
            if (InternalResponseData.ContainsKey(CurrentData.Type))
                InternalResponseData[CurrentData.Type].Add(CurrentData);
            else
                InternalResponseData.Add(CurrentData.Type, new List<JshowResponse> { CurrentData });

            CurrentData = null;
        }

        /// <summary>
        /// Member names, upper-cased, are the keys accepted as a line's first field.
        /// </summary>
        public enum JshowType
        {
            Unknown,
            Baud,
            Asc,
            Diff,
            Alt,
            Limit,
            Mask,
            Pos,
            Air,
            Smooth,
            Freq,
            Age,
            Conf,
            Bin,
            Gp,
            ThisPort,
            Modes
        }
    }
}
