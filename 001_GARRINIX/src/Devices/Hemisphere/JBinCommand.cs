/*
 * Parses the Hemisphere "$BIN" binary stream and sends the JBIN request that turns one binary
 * message on at a given rate. For ordinary messages the class acts as a plain ASCII command that
 * expects the "$>" reply. For the Handler message nothing is sent. Send only records the receiver,
 * and ProcessChar passes each character through a state machine. That machine matches "$BIN",
 * collects a length-prefixed packet, then expects CR LF. Each finished packet is copied and
 * decoded on a thread-pool task, and decoded Bin1 position data and other message types go to the
 * stored receiver.
 */
namespace GARRINIX.Devices.Hemisphere
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using SELVEREN.Common.Logging;
    using Devices.Commands;

    internal class JBinCommand : HemisphereAsciiCommand
    {
        /// <summary>
        /// Placeholder length while the four header bytes are still arriving. The Data check
        /// compares the count before adding, so any value above three lets the header be read
        /// before the real length replaces this one.
        /// </summary>
        private const int MinDataLength = 16;
        /// <summary>
        /// Expected total packet size in bytes: four header bytes, the payload and two trailing
        /// bytes. It is set from the header once four bytes have arrived.
        /// </summary>
        private int _dataLength;
        /// <summary>
        /// Serialises Handler ProcessChar calls so the state machine and the Data list change one
        /// character at a time.
        /// </summary>
        private readonly object _gate = new object();
        private ReceiverUpdateRates _rate;
        /// <summary>
        /// Set only by Send for the Handler message; while it is null, the null-conditional calls
        /// drop decoded packets.
        /// </summary>
        private HemisphereReceiver _receiver;

        /// <summary>
        /// The command id is "JBIN" plus the message number, so message number n gives id "JBINn"
        /// and text "$JBIN,n,&lt;rate&gt;\r\n", with the rate text taken from AsHemisphereString.
        /// </summary>
        public JBinCommand(HemisphereBinaryMessages message, ReceiverUpdateRates rate)
            : base("JBIN" + (int) message, $"$JBIN,{(int) message},{rate.AsHemisphereString()}\r\n")
        {
            _rate = rate;
            Message = message;

            // The Handler gets a zero timeout and no fixed reply because it never sends a request
            // and only listens to the stream.
            if (message == HemisphereBinaryMessages.Handler)
            {
                Timeout = TimeSpan.Zero;
            }
            else
            {
                FixedResponse = "$>\r\n";
            }
        }

        public BinaryParseState BinaryState { get; protected set; }

        public HemisphereBinaryMessages Message { get; }

        public ReceiverUpdateRates Rate
        {
            get { return _rate; }
            // Every rate change rebuilds the command text so that the next Send carries the new
            // rate.
            set
            {
                _rate = value;
                UpdateCommand();
            }
        }

        /// <summary>
        /// Bytes of the packet after "$BIN". The list is recreated when 'N' is matched and is null
        /// before the first packet.
        /// </summary>
        protected List<byte> Data { get; set; }

        public JBinCommand AtRate(ReceiverUpdateRates rate)
        {
            Rate = rate;
            return this;
        }

        /// <summary>
        /// For the Handler, the receiver is cast to HemisphereReceiver and kept for forwarding
        /// decoded packets, and nothing is written to the device.
        /// </summary>
        public override void Send(IGnssReceiver receiver)
        {
            if (Message == HemisphereBinaryMessages.Handler)
            {
                receiver.Logger.Info("Configured hemisphere binary handler");
                _receiver = (HemisphereReceiver) receiver;
                return;
            }

            base.Send(receiver);
        }

        /// <summary>
        /// For the Handler, the base result is remapped so the binary stream never completes the
        /// command. Complete becomes Handled, CompleteWithRemainder becomes PartiallyHandled, and
        /// failures become Unhandled. Each of these resets the state machine for the next "$BIN",
        /// and other results pass through unchanged.
        /// </summary>
        public override ParseResult TryParse(ReceiverReplyArgs args)
        {
            if (Message != HemisphereBinaryMessages.Handler) return base.TryParse(args);

            var result = base.TryParse(args);
            if (result == ParseResult.Complete)
            {
                result = ParseResult.Handled;
                ResetState();
            }
            else if (result == ParseResult.CompleteWithRemainder)
            {
                result = ParseResult.PartiallyHandled;
                ResetState();
            }
            else if (result == ParseResult.Unhandled || result == ParseResult.FailedCommandId)
            {
                args.Logger.Warn("Failed parsing binary data");
                result = ParseResult.Unhandled;
                ResetState();
            }

            return result;
        }

        public void UpdateCommand()
        {
            UpdateCommand("$JBIN," + ((int) Message) + "," + Rate.AsHemisphereString() + "\r\n");
        }

        protected void HandleBinaryData(byte[] data, ILogger logger)
        {
            // The header holds two unsigned 16-bit values in the machine's byte order: the message
            // id at offset 0 and the payload length at offset 2.
            var header = new BinaryMessageHeader
            {
                ID = BitConverter.ToUInt16(data, 0),
                DataLength = BitConverter.ToUInt16(data, 2)
            };

            var messageType = (HemisphereBinaryMessages) header.ID;

            // With DataLength 52 the packet must be 4 + 52 + 2 = 58 bytes long; any other size is
            // logged and discarded.
            if (data.Length != header.DataLength + 4 + 2)
            {
                logger.WarnFormatted("Expected data length {1} but received {2} bytes: [{0}]", BitConverter.ToString(data), header.DataLength,  (data.Length - 4 - 2));
                return;
            }

            // The slice starts after the header and keeps the payload plus the two trailing bytes,
            // so 52 payload bytes give a 54-byte slice.
            var subData = data.SubArray(4, header.DataLength + 2);
            if (messageType == HemisphereBinaryMessages.Bin1)
            {
                HandleBinary1MessageData(subData, logger);
            }
            else
            {
                // Other types are passed on with the parsed header and the whole packet, header
                // included.
                _receiver?.OnUnhandledBinaryDataReceived(header, data);
            }
        }

        /// <summary>
        /// JBIN expects no ASCII fields; any that arrive are logged and accepted.
        /// </summary>
        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            logger.WarnFormatted("JBIN parsed a field {0}", fieldData);
            return true;
        }

        protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
        {
            if (Message != HemisphereBinaryMessages.Handler) return base.ProcessChar(ch, args);

            // The measured time includes waiting for the lock, so a slow warning can also come
            // from contention with another caller.
            var watch = Stopwatch.StartNew();
            try
            {
                lock (_gate)
                {
                    return HandleBinaryData(ch, args);
                }
            }
            finally
            {
                if (watch.ElapsedMilliseconds > 10)
                {
                    args.Logger.WarnFormatted("It took {0} ms to process {1} at state {2}",
                        watch.ElapsedMilliseconds, ch, BinaryState);
                }
            }
        }

        /// <summary>
        /// Each state names the next thing awaited: '$', 'B', 'I', 'N', the packet bytes, and then
        /// the line feed after the carriage return.
        /// </summary>
        public enum BinaryParseState
        {
            AwaitStartOfSequence,
            B,
            I,
            N,
            Data,
            LineFeed
        }

        private void HandleBinary1MessageData(byte[] messageData, ILogger logger)
        {
            // Slices under 54 bytes are logged and skipped without decoding.
            if (messageData.Length < 54)
            {
                logger.WarnFormatted("Failed to parse binary 1 message data {0}", BitConverter.ToString(messageData));
                return;
            }

            // Layout: age and satellite count as single bytes, the week as 16 bits at 2, doubles
            // at 4, 12 and 20, five 32-bit floats from 28 to 47, then two 16-bit values at 48 and
            // 50, all in the machine's byte order.
            var positionData = new Binary1Message
            {
                AgeOfDifferential = messageData[0],
                NumberOfSatellites = messageData[1],
                GpsWeek = BitConverter.ToUInt16(messageData, 2),
                GpsTimeOfWeek = BitConverter.ToDouble(messageData, 4),
                Latitude = BitConverter.ToDouble(messageData, 12),
                Longitude = BitConverter.ToDouble(messageData, 20),
                Height = BitConverter.ToSingle(messageData, 28),
                VelocityNorth = BitConverter.ToSingle(messageData, 32),
                VelocityEast = BitConverter.ToSingle(messageData, 36),
                VelocityUp = BitConverter.ToSingle(messageData, 40),
                StandardDeviationOfResiduals = BitConverter.ToSingle(messageData, 44),
                NavMode = BitConverter.ToUInt16(messageData, 48),
                LongAgeOfDifferential = BitConverter.ToUInt16(messageData, 50)
            };

            // The raw slice travels with the decoded record and the elapsed value from
            // GetCurrentElapsed.
            _receiver?.HandleBinaryPositionData(positionData, GetCurrentElapsed(), messageData);
        }

        private ParseResult HandleBinaryData(char ch, ReceiverReplyArgs args)
        {
            switch (BinaryState)
            {
                case BinaryParseState.AwaitStartOfSequence:
                    if (ch == '$')
                    {
                        // Prefix characters are buffered in ResponseData until 'N' completes the
                        // match, which clears them.
                        ResponseData.Add(ch);
                        BinaryState = BinaryParseState.B;
                        return ParseResult.Handled;
                    }

                    return ParseResult.Unhandled;

                case BinaryParseState.B:
                    if (ch == 'B')
                    {
                        ResponseData.Add(ch);
                        BinaryState = BinaryParseState.I;
                        return ParseResult.Handled;
                    }

                    // A wrong character aborts the prefix and reports a failed command id; that
                    // character is not re-tested as a new '$'.
                    BinaryState = BinaryParseState.AwaitStartOfSequence;
                    return ParseResult.FailedCommandId;

                case BinaryParseState.I:
                    if (ch == 'I')
                    {
                        ResponseData.Add(ch);
                        BinaryState = BinaryParseState.N;
                        return ParseResult.Handled;
                    }

                    BinaryState = BinaryParseState.AwaitStartOfSequence;
                    return ParseResult.FailedCommandId;

                case BinaryParseState.N:
                    if (ch == 'N')
                    {
                        ResponseData.Clear();
                        BinaryState = BinaryParseState.Data;
                        // A fresh list and the placeholder length start each packet.
                        Data = new List<byte>();
                        _dataLength = MinDataLength;
                        return ParseResult.Handled;
                    }

                    args.Logger.WarnFormatted("Failed parsing binary response on character '{0}'", ch);
                    BinaryState = BinaryParseState.AwaitStartOfSequence;
                    return ParseResult.FailedCommandId;

                case BinaryParseState.Data:
                    // Once the packet is full, the current character is the one after it. It is
                    // checked for a carriage return instead of being stored. A mismatch still
                    // dispatches the packet but skips the line-feed state.
                    if (Data.Count == _dataLength)
                    {
                        var values = Data.ToArray();
                        if (ch != '\r')
                        {
                            args.Logger.WarnFormatted(
                                "Completed binary data at length {0} but the following byte was not a carriage return but was {1:X2} ({2}) ARGS: {3}",
                                _dataLength, (byte) ch, ch, args);
                            BinaryState = BinaryParseState.AwaitStartOfSequence;
                        }
                        else
                        {
                            BinaryState = BinaryParseState.LineFeed;
                        }

                        Data.Clear();
                        // values is a copy made by ToArray, so clearing Data cannot change it.
                        // Decoding runs on the thread pool outside the lock, so the decoding of
                        // successive packets can overlap.
                        Task.Run(() => HandleBinaryData(values, args.Logger));
                        return ParseResult.Handled;
                    }

                    // The cast keeps only the low eight bits of each char.
                    Data.Add((byte) ch);
                    if (Data.Count == 4)
                    {
                        var header = new BinaryMessageHeader
                        {
                            ID = BitConverter.ToUInt16(Data.ToArray(), 0),
                            DataLength = BitConverter.ToUInt16(Data.ToArray(), 2)
                        };

                        // For example, DataLength 52 gives 58 bytes to collect; the 358 limit
                        // allows a payload of at most 352 bytes.
                        _dataLength = header.DataLength + 4 + 2;
                        if (_dataLength > 358)
                        {
                            args.Logger.WarnFormatted("Binary message ID {0} reported an invalid data length {1}", header.ID,
                                header.DataLength);
                            ResetState();
                            return ParseResult.FailedCommandId;
                        }
                    }

                    return ParseResult.Handled;

                case BinaryParseState.LineFeed:
                    // The machine returns to waiting for '$' whether or not the line feed matches.
                    BinaryState = BinaryParseState.AwaitStartOfSequence;
                    if (ch != '\n')
                    {
                        args.Logger.WarnFormatted(
                            "Completed binary packet but the ending byte was not a line feed but was {1:X2} ({2}) ARGS: {3}",
                            _dataLength, (byte) ch, ch, args);
                        return ParseResult.Unhandled;
                    }

                    return ParseResult.Handled;
            }

            // Reached only for a BinaryState value outside the enum's named members.
            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Every call site uses the default, so ResponseData is cleared on each reset.
        /// </summary>
        private void ResetState(bool clearResponseData = true)
        {
            State = ParseState.None;

            if (clearResponseData)
            {
                ResponseData.Clear();
            }

            BinaryState = BinaryParseState.AwaitStartOfSequence;
        }
    }
}
