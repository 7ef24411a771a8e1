/*
 * Carries one received chunk, ASCII or binary, through the command parsers. A parser adds the
 * bytes it does not use to UnhandledData. UpdateToUnhandledData then makes those bytes the new
 * BinaryData, so the next parser sees only them. Elapsed adds a receive offset to the time since
 * construction. Decoded text and hex strings are cached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using SELVEREN.Common.Logging;

#nullable enable
namespace GARRINIX.Devices.Commands
{
    public class ReceiverReplyArgs : EventArgs
    {
        private readonly Stopwatch _timer = Stopwatch.StartNew();
        private string? _binaryString;
        private string? _decodedData;
        private TimeSpan _receiveTimeOffset;

        public ReceiverReplyArgs(byte[] binaryData, TimeSpan receiveTime, ILogger logger) : this(receiveTime, logger)
        {
            BinaryData = binaryData;
        }

        public ReceiverReplyArgs(string asciiData, TimeSpan receiveTime, ILogger logger) : this(receiveTime, logger)
        {
            AsciiData = asciiData;
            IsAsciiData = true;
        }

        public List<byte> UnhandledData { get; } = new List<byte>();

        /// <summary>
        /// receiveTime is how long ago the data arrived, so ReceiveTime is set that far before now
        /// and Elapsed starts from it. Example: 200 ms gives an Elapsed of 200 ms at creation.
        /// </summary>
        private ReceiverReplyArgs(TimeSpan receiveTime, ILogger logger)
        {
            Logger = logger;
            _receiveTimeOffset = receiveTime;
            ReceiveTime = DateTime.UtcNow.Subtract(receiveTime);
        }

        public string? AsciiData { get; }
        public byte[]? BinaryData { get; private set; }
        public TimeSpan Elapsed => _timer.Elapsed.Add(_receiveTimeOffset);
        public bool Handled { get; set; }
        public bool IsAsciiData { get; }
        public ILogger Logger { get; }
        public DateTime ReceiveTime { get; }

        public string? GetDecodedData()
        {
            // Decodes once and caches the text. ToString shares the cache, so after ToString on
            // ASCII data this returns the trimmed text.
            _decodedData ??= BinaryData != null
                ? Encoding.UTF8.GetString(BinaryData, 0, BinaryData.Length)
                : AsciiData;
            return _decodedData;
        }

        public override string ToString()
        {
            if (_decodedData != null)
            {
                return _decodedData;
            }

            if (IsAsciiData && AsciiData != null)
            {
                return _decodedData = AsciiData.Trim();
            }

            if (BinaryData != null)
            {
                if (_binaryString != null)
                {
                    return _binaryString;
                }

                // Hex text is limited to the first 20 bytes, with a marker after longer data.
                if (BinaryData.Length < 20)
                {
                    return _binaryString = BitConverter.ToString(BinaryData);
                }

                return _binaryString = BitConverter.ToString(BinaryData, 0, 20) + "...[TRUNCATED]";
            }

            return string.Empty;
        }

        /// <summary>
        /// The leftover bytes become the payload and the list empties. Handled and the decoded-text
        /// cache reset for the next parser.
        /// </summary>
        public void UpdateToUnhandledData()
        {
            BinaryData = UnhandledData.ToArray();
            UnhandledData.Clear();
            Handled = false;
            _decodedData = null;
        }

        public void UpdateToUnhandledData(TimeSpan timeSpan)
        {
            // The offset only moves forward: with 100 ms stored, 80 ms is ignored and 300 ms
            // replaces it.
            if (timeSpan > _receiveTimeOffset)
            {
                _receiveTimeOffset = timeSpan;
            }

            UpdateToUnhandledData();
        }
    }
}
