/*
 * One command sent to a GNSS receiver, and the parsing of its reply. Send restarts the elapsed
 * timer and writes the ASCII or binary command through the receiver's data provider. Received
 * chunks then go to TryParse, which either hands them to a supplied handler or matches them one
 * character at a time against FixedResponse through ProcessChar. Bytes that are not part of the
 * reply collect in the args' UnhandledData and are handed back. OnTimeout gives a partly matched
 * reply one short extension before releasing it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

#nullable enable
namespace GARRINIX.Devices.Commands
{
    public class ReceiverCommand
    {
        /// <summary>
        /// When set, TryParse passes every chunk not already handled to this delegate and skips the
        /// built-in matching.
        /// </summary>
        private readonly Func<ReceiverReplyArgs, ParseResult>? _handler;
        /// <summary>
        /// Characters of FixedResponse matched so far. The list is created on first use through
        /// ResponseData.
        /// </summary>
        private List<char>? _responseData;
        /// <summary>
        /// Started at the first Handled or PartiallyHandled character; together with _timeOffset it
        /// measures reply time. It is dropped whenever leftover data is handed back.
        /// </summary>
        private Stopwatch? _stopwatch;
        private TimeSpan _timeOffset;
        /// <summary>
        /// Counts the grace periods OnTimeout has granted. It is never reset, so an instance gives
        /// only one 150 ms extension.
        /// </summary>
        private int _timeouts;
        /// <summary>
        /// Measures time since the latest StartTimer call and is exposed as Elapsed.
        /// </summary>
        private readonly Stopwatch _timer = new Stopwatch();

        protected internal ReceiverCommand(string commandId, string? command,
            Func<ReceiverReplyArgs, ParseResult>? handler = null)
        {
            AsciiCommand = command;
            CommandId = commandId;
            _handler = handler;
            // Default reply wait is 1250 ms; Timeout has a public setter.
            Timeout = TimeSpan.FromMilliseconds(1250);
            HasReply = true;
        }

        /// <summary>
        /// The reply is expected to equal fixedReply exactly, matched character by character in
        /// ProcessChar.
        /// </summary>
        protected internal ReceiverCommand(string commandId, string command, string fixedReply) : this(commandId,
            command)
        {
            FixedResponse = fixedReply;
        }

        protected internal ReceiverCommand(string commandId, byte[] command,
            Func<ReceiverReplyArgs, ParseResult>? handler = null) : this(commandId, (string?) null, handler)
        {
            BinaryCommand = command;
            // IsBinary stays false for a null byte array, and Send then throws because there is no
            // command.
            if (BinaryCommand != null)
            {
                IsBinary = true;
            }
        }

        public string? AsciiCommand { get; private set; }
        public byte[]? BinaryCommand { get; private set; }
        public string CommandId { get; }

        public TimeSpan Elapsed => _timer.Elapsed;

        public string? FixedResponse { get; protected set; }

        public bool HasReply { get; protected set; }
        public bool IsBinary { get; protected set; }

        public TimeSpan Timeout { get; set; }

        protected List<char> ResponseData
        {
            get => _responseData ?? (_responseData = new List<char>());
            set => _responseData = value;
        }

        protected int ResponseIndex { get; set; }

        /// <summary>
        /// Two commands are equal when they have the same runtime type and the same CommandId.
        /// GetHashCode uses CommandId alone, so equal objects hash alike.
        /// </summary>
        public override bool Equals(object? obj) => obj != null && (ReferenceEquals(this, obj) ||
                                                                    (obj.GetType() == GetType() &&
                                                                     Equals((ReceiverCommand) obj)));

        public override int GetHashCode() => CommandId.GetHashCode();

        /// <summary>
        /// With a partial reply buffered, the first timeout asks for 150 ms more. The next timeout
        /// logs the buffered bytes in hex, moves them to UnhandledData and clears the buffer. Zero
        /// means no further wait. Example: with 'O' of 'OK' buffered, the first call returns 150 ms
        /// and the second releases 0x4F.
        /// </summary>
        public virtual TimeSpan OnTimeout(ReceiverReplyArgs unhandledData)
        {
            if (_responseData != null && _responseData.Count > 0)
            {
                if (_timeouts < 1)
                {
                    _timeouts++;
                    return TimeSpan.FromMilliseconds(150);
                }

                unhandledData.Logger.WarnFormatted(
                    "{0} released '{1}' as unhandled data after timeout", this,
                    BitConverter.ToString(_responseData.Select(c => (byte) c).ToArray()));
                foreach (var c in _responseData)
                {
                    unhandledData.UnhandledData.Add((byte) c);
                }

                _responseData.Clear();
            }

            return TimeSpan.Zero;
        }

        public virtual void Send(IGnssReceiver receiver)
        {
            var provider = receiver.DataProvider;
            // The timer restarts before the write, so Elapsed includes the send itself.
            StartTimer();
            // ASCII text wins when both forms are set; binary goes out only when there is no text.
            if (!string.IsNullOrEmpty(AsciiCommand))
            {
                provider.SendCommand(AsciiCommand!);
            }
            else if (BinaryCommand != null)
            {
                provider.SendCommand(BinaryCommand);
            }
            else
            {
                throw new InvalidOperationException("Command was empty");
            }
        }

        /// <summary>
        /// ASCII commands show as trimmed text, binary ones as CommandId plus hex bytes, and
        /// commands with neither as CommandId plus type name.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(AsciiCommand))
            {
                return AsciiCommand!.Trim() ?? "";
            }

            if (BinaryCommand != null)
            {
                return $"{CommandId}-[{BitConverter.ToString(BinaryCommand)}]";
            }

            return $"{CommandId}-{GetType().Name}";
        }

        public virtual ParseResult TryParse(ReceiverReplyArgs args)
        {
            // Args already consumed by another parser are refused, and their data is left
            // untouched.
            if (args.Handled)
            {
                args.Logger.WarnFormatted("{0} received reply args {1} that were handled previously", this, args);
                return ParseResult.Unhandled;
            }

            if (_handler != null)
            {
                return _handler(args);
            }

            // ASCII input is narrowed to one byte per char by a cast, so a char above 0xFF keeps
            // only its low byte.
            var bytes = args.BinaryData ?? new byte[args.AsciiData!.Length];
            if (args.BinaryData == null)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = (byte) args.AsciiData[i];
                }
            }

            // parseResult ends as the mapped result of the last byte. Bytes are still processed
            // after a Complete.
            var parseResult = ParseResult.Unhandled;
            foreach (var data in bytes)
            {
                var ch = (char) data;
                var result = ProcessChar(ch, args);
                switch (result)
                {
                    case ParseResult.Unhandled:
                        HandleUnprocessedData(ch, args);
                        parseResult = result;
                        break;
                    case ParseResult.Handled:
                    case ParseResult.PartiallyHandled:
                        // Timing starts at the first matched character, offset by how long the
                        // args had already existed.
                        if (_stopwatch == null)
                        {
                            _timeOffset = args.Elapsed;
                            _stopwatch = Stopwatch.StartNew();
                        }

                        parseResult = result;
                        break;
                    case ParseResult.Complete:
                        parseResult = result;
                        break;
                    case ParseResult.CompleteWithRemainder:
                        HandleUnprocessedData(ch, args);
                        parseResult = result;
                        break;
                    case ParseResult.UnhandledWithRemainder:
                    case ParseResult.FailedCommandId:
                        // A started match broke. The matched prefix goes back to UnhandledData
                        // before the current char, which keeps the original byte order. Example:
                        // 'Ox' against 'OK' returns both bytes, and the result is Unhandled.
                        HandleUnprocessedResponseData(args);
                        HandleUnprocessedData(ch, args);
                        parseResult = ParseResult.Unhandled;
                        break;
                    case ParseResult.Failed:
                        parseResult = result;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // Falls back to the args' own age when no character matched.
            var elapsed = _stopwatch?.Elapsed ?? args.Elapsed;
            // A completed reply with leftover bytes. The args are rewritten to hold only those
            // bytes, their receive offset is raised to this reply's time, and timing resets.
            // Example: reply 'OK' with input 'xOK' gives 'x' Unhandled, 'O' Handled, 'K' Complete,
            // so the args end as [x] and the result is CompleteWithRemainder.
            if (parseResult == ParseResult.Complete && args.UnhandledData.Count > 0)
            {
                args.UpdateToUnhandledData(_timeOffset + elapsed);
                _timeOffset = TimeSpan.Zero;
                _stopwatch = null;
                return ParseResult.CompleteWithRemainder;
            }

            if (parseResult == ParseResult.Complete)
            {
                return parseResult;
            }

            // Leftovers are handed back for a result that is not complete too. Handled becomes
            // PartiallyHandled because part of the chunk went unused, as with input 'xO' against
            // 'OK'.
            if (args.UnhandledData.Count > 0)
            {
                args.UpdateToUnhandledData(_timeOffset + elapsed);
                _timeOffset = TimeSpan.Zero;
                _stopwatch = null;
                if (parseResult == ParseResult.Handled)
                {
                    return ParseResult.PartiallyHandled;
                }
            }

            return parseResult;
        }

        protected bool Equals(ReceiverCommand other) => CommandId == other.CommandId;

        /// <summary>
        /// Reply time so far: the offset plus the stopwatch, or zero before any character matched.
        /// </summary>
        protected TimeSpan GetCurrentElapsed()
        {
            if (_stopwatch != null)
            {
                return _timeOffset + _stopwatch.Elapsed;
            }

            return TimeSpan.Zero;
        }

        /// <summary>
        /// Joins the matched characters into a string, in match order.
        /// </summary>
        protected string GetResponseString()
        {
            var builder = new StringBuilder();
            foreach (var ch in ResponseData)
            {
                builder.Append(ch);
            }

            return builder.ToString();
        }

        protected virtual void HandleUnprocessedData(char ch, ReceiverReplyArgs args)
        {
            args.UnhandledData.Add((byte) ch);
        }

        /// <summary>
        /// Returns the matched prefix to the args as bytes and restarts matching from the first
        /// character of FixedResponse.
        /// </summary>
        protected virtual void HandleUnprocessedResponseData(ReceiverReplyArgs args)
        {
            if (ResponseData != null && ResponseData.Count > 0)
            {
                foreach (var c in ResponseData)
                {
                    args.UnhandledData.Add((byte) c);
                }

                ResponseData.Clear();
                ResponseIndex = 0;
            }
        }

        /// <summary>
        /// Matches one character against FixedResponse at ResponseIndex. The result is Complete
        /// when the last character matches and Handled for earlier ones. Any char after a full
        /// match gives CompleteWithRemainder, a started match that breaks gives FailedCommandId,
        /// and anything else is Unhandled. Without FixedResponse, any character completes the
        /// command.
        /// </summary>
        protected virtual ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
        {
            if (string.IsNullOrEmpty(FixedResponse))
            {
                args.Logger.WarnFormatted(
                    "{0} didn't have a command handler or a default response.  Assuming ANY data received completes the command",
                    this);
                return ParseResult.Complete;
            }

            if (ResponseIndex < FixedResponse!.Length && ch == FixedResponse[ResponseIndex])
            {
                if (ResponseData == null)
                {
                    ResponseData = new List<char>();
                    ResponseIndex = 0;
                }

                ResponseData.Add(ch);
                ResponseIndex++;
                if (ResponseIndex == FixedResponse.Length)
                {
                    return ParseResult.Complete;
                }

                return ParseResult.Handled;
            }

            if (ResponseData != null && ResponseIndex == FixedResponse.Length)
            {
                return ParseResult.CompleteWithRemainder;
            }

            if (ResponseData != null && ResponseIndex > 0)
            {
                return ParseResult.FailedCommandId;
            }

            return ParseResult.Unhandled;
        }

        /// <summary>
        /// Replaces the command text after construction; IsBinary is left as it was.
        /// </summary>
        protected void UpdateCommand(string? command)
        {
            AsciiCommand = command;
        }

        protected void UpdateCommand(byte[]? binaryData)
        {
            BinaryCommand = binaryData;
        }

        /// <summary>
        /// Restart zeroes the timer behind Elapsed and starts it again.
        /// </summary>
        internal void StartTimer()
        {
            _timer.Restart();
        }
    }
}
