using System;
using System.Collections.Generic;
using System.Linq;
using SELVEREN.Common;
using SELVEREN.Common.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// A UBX binary command: 0xB5 0x62, class, id, little-endian payload length, payload, then the
    /// two Fletcher checksum bytes CK_A and CK_B taken over class, id, length and payload. The reply
    /// is read byte by byte; NMEA text and frames that are not this command's reply or
    /// acknowledgement are passed on as unhandled data, in the order they arrived.
    /// </summary>
    public class UbloxCommand : ReceiverCommand
    {
        public const byte SyncChar1 = 0xB5;
        public const byte SyncChar2 = 0x62;
        public const byte AckClass = 0x05;
        public const byte AckNakId = 0x00;
        public const byte AckAckId = 0x01;

        private const int HeaderLength = 6;
        private const int ChecksumLength = 2;

        private readonly byte _messageClass;
        private readonly byte _messageId;
        private byte[] _payload;

        private bool _completed;
        private bool _failed;
        private int _frameLength;
        private bool _replyReceived;
        private int _skipCount;

        /// <summary>
        /// Builds the frame at once. Polls outside the configuration class are answered by their
        /// reply frame alone, which is the default here; configuration commands set their own reply
        /// type.
        /// </summary>
        protected UbloxCommand(string name, byte messageClass, byte messageId, ushort payloadLength, byte[] payload)
            : base(name, CreateFrame(messageClass, messageId, payloadLength, payload))
        {
            _messageClass = messageClass;
            _messageId = messageId;
            _payload = payload;
            CommandAcknowledgementReplyType = UbloxResponse.MatchedCommandId;
        }

        /// <summary>
        /// True after an ACK-ACK, false after an ACK-NAK, null while neither has arrived.
        /// </summary>
        public bool? Acknowledged { get; private set; }

        public UbloxResponse CommandAcknowledgementReplyType { get; set; }

        /// <summary>
        /// A failure inside this call stays a failure even when bytes after the failing frame come
        /// back as unhandled.
        /// </summary>
        public override ParseResult TryParse(ReceiverReplyArgs args)
        {
            var wasFailed = _failed;
            var result = base.TryParse(args);
            return !wasFailed && _failed ? ParseResult.Failed : result;
        }

        /// <summary>
        /// Called with the payload of the reply frame that has this command's class and id. Returns
        /// false when the payload cannot be read, which fails the command.
        /// </summary>
        protected virtual bool OnPayloadReceived(List<byte> receivedPayload, ILogger logger)
        {
            return true;
        }

        /// <summary>
        /// A copy; change it and hand it to UpdatePayload to change what is sent.
        /// </summary>
        protected byte[] GetPayload()
        {
            return (byte[]) _payload.Clone();
        }

        /// <summary>
        /// Rebuilds the frame, length and checksum included, around the new payload.
        /// </summary>
        protected void UpdatePayload(byte[] payload)
        {
            _payload = payload;
            UpdateCommand(CreateFrame(_messageClass, _messageId, (ushort) payload.Length, payload));
        }

        protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
        {
            // Whatever follows the end of the reply belongs to the next consumer.
            if (_completed)
            {
                return ParseResult.CompleteWithRemainder;
            }

            if (_failed)
            {
                return ParseResult.Unhandled;
            }

            // The rest of a frame meant for someone else goes on untouched.
            if (_skipCount > 0)
            {
                _skipCount--;
                return ParseResult.Unhandled;
            }

            var value = (byte) ch;
            var index = ResponseData.Count;

            if (index == 0)
            {
                if (value != SyncChar1)
                {
                    return ParseResult.Unhandled;
                }
            }
            else if (index == 1)
            {
                // FailedCommandId hands on the buffered sync byte, then this one.
                if (value != SyncChar2)
                {
                    return ParseResult.FailedCommandId;
                }
            }
            else if (index == HeaderLength - 1)
            {
                var payloadLength = (byte) ResponseData[4] | value << 8;
                if (!IsExpectedHeader((byte) ResponseData[2], (byte) ResponseData[3], payloadLength))
                {
                    _skipCount = payloadLength + ChecksumLength;
                    return ParseResult.FailedCommandId;
                }

                _frameLength = HeaderLength + payloadLength + ChecksumLength;
            }
            else if (index >= HeaderLength && index == _frameLength - 1)
            {
                return OnFrameReceived(value, args);
            }

            ResponseData.Add(ch);
            return ParseResult.Handled;
        }

        private static byte[] CreateFrame(byte messageClass, byte messageId, ushort payloadLength, byte[] payload)
        {
            var frame = new List<byte> {SyncChar1, SyncChar2, messageClass, messageId};
            frame.AddRange(EndianAwareBitConverter.GetBytes(payloadLength, Endianness.LittleEndian));
            frame.AddRange(payload);

            GetChecksum(frame, out var ckA, out var ckB);
            frame.Add(ckA);
            frame.Add(ckB);
            return frame.ToArray();
        }

        /// <summary>
        /// 8-bit Fletcher checksum over everything after the two sync bytes, up to the checksum
        /// itself when the list already ends with one.
        /// </summary>
        private static void GetChecksum(IReadOnlyList<byte> frame, out byte ckA, out byte ckB, int end = -1)
        {
            ckA = 0;
            ckB = 0;
            if (end < 0)
            {
                end = frame.Count;
            }

            for (var i = 2; i < end; i++)
            {
                ckA = (byte) (ckA + frame[i]);
                ckB = (byte) (ckB + ckA);
            }
        }

        /// <summary>
        /// Decided on the header alone: the reply frame of a poll that has not had its reply yet,
        /// or an ACK-ACK / ACK-NAK for anything but a plain poll.
        /// </summary>
        private bool IsExpectedHeader(byte messageClass, byte messageId, int payloadLength)
        {
            if (messageClass == AckClass)
            {
                return (messageId == AckAckId || messageId == AckNakId) && payloadLength == 2 &&
                       CommandAcknowledgementReplyType != UbloxResponse.MatchedCommandId;
            }

            return messageClass == _messageClass && messageId == _messageId && !_replyReceived &&
                   CommandAcknowledgementReplyType != UbloxResponse.StandardAcknowledgement;
        }

        /// <summary>
        /// Called with the last byte of a frame whose header was expected, before that byte is
        /// buffered, so a frame that turns out to be someone else's is handed on whole.
        /// </summary>
        private ParseResult OnFrameReceived(byte lastByte, ReceiverReplyArgs args)
        {
            var frame = ResponseData.Select(c => (byte) c).ToList();
            frame.Add(lastByte);

            GetChecksum(frame, out var ckA, out var ckB, frame.Count - ChecksumLength);
            if (ckA != frame[frame.Count - 2] || ckB != lastByte)
            {
                args.Logger.WarnFormatted("{0} received a frame with a bad checksum", this);
                return ParseResult.FailedCommandId;
            }

            var messageClass = frame[2];
            var messageId = frame[3];
            var payload = frame.GetRange(HeaderLength, frame.Count - HeaderLength - ChecksumLength);

            if (messageClass == AckClass)
            {
                // An acknowledgement names the class and id it answers. For a poll it comes after
                // the reply, so an ACK-ACK before the reply answers an earlier command.
                if (payload[0] != _messageClass || payload[1] != _messageId ||
                    (messageId == AckAckId && !_replyReceived &&
                     CommandAcknowledgementReplyType == UbloxResponse.CommandIdReplyAndStandardAcknowledgement))
                {
                    return ParseResult.FailedCommandId;
                }

                ResponseData.Clear();
                Acknowledged = messageId == AckAckId;
                if (Acknowledged.Value)
                {
                    _completed = true;
                    return ParseResult.Complete;
                }

                args.Logger.WarnFormatted("{0} was not acknowledged by the receiver", this);
                _failed = true;
                return ParseResult.Failed;
            }

            ResponseData.Clear();
            if (!OnPayloadReceived(payload, args.Logger))
            {
                args.Logger.WarnFormatted("{0} could not read the reply payload [{1}]", this,
                    BitConverter.ToString(payload.ToArray()));
                _failed = true;
                return ParseResult.Failed;
            }

            if (CommandAcknowledgementReplyType == UbloxResponse.MatchedCommandId)
            {
                _completed = true;
                return ParseResult.Complete;
            }

            // The ACK-ACK that follows the reply completes the command.
            _replyReceived = true;
            return ParseResult.Handled;
        }
    }
}
