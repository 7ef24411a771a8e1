/*
 * Carries one chunk of received GNSS data, as raw bytes or an already decoded string, together
 * with enough timing to recover when it arrived. A stopwatch started at construction, plus an
 * optional offset, gives the elapsed time, and ReceiveTime is worked back from the current UTC
 * clock. Text is produced lazily and cached. When built through Create over a pooled buffer, the
 * instance holds that buffer until Dispose.
 */
namespace GARRINIX.Devices
{
    using System;
    using System.Diagnostics;
    using System.Text;


    public class GnssDataReceivedEventArgs : EventArgs, IDisposable
    {
        private System.Buffers.IMemoryOwner<byte> _owner;

        private readonly TimeSpan? _receiveTimeOffset;
        /// <summary>
        /// Starts when the arguments are constructed, so without an offset the measured age begins
        /// at creation, not at the moment the bytes arrived.
        /// </summary>
        private readonly Stopwatch _receiveStopwatch = Stopwatch.StartNew();
        private string _nmea;

        public GnssDataReceivedEventArgs(byte[] data, TimeSpan? receiveTimeOffset = null)
        {
            _receiveTimeOffset = receiveTimeOffset;
            Data = data;
        }

        public GnssDataReceivedEventArgs(string decodedString, TimeSpan? receiveTimeOffset = null)
        {
            _receiveTimeOffset = receiveTimeOffset;
            DecodedString = decodedString;

            if (decodedString != null)
            {
                var b = new byte[decodedString.Length];
                for (var i = 0; i < decodedString.Length; i++)
                {
                    // Each char keeps only its low 8 bits: 'é' (U+00E9) becomes 0xE9, and a char
                    // above U+00FF loses its high byte.
                    b[i] = (byte)decodedString[i];
                }

                Data = b;
            }
        }

        public GnssDataReceivedEventArgs(string decodedString)
            : this(decodedString, null)
        {
        }

        /// <summary>
        /// Arguments over the first <paramref name="count" /> bytes of a rented buffer (a pool
        /// may hand out a larger one). The arguments take ownership of <paramref name="owner" />
        /// and return it when disposed; <see cref="Data" /> is a copy, valid after that.
        /// </summary>
        public static GnssDataReceivedEventArgs Create(System.Buffers.IMemoryOwner<byte> owner, int count,
            TimeSpan? receiveTimeOffset = null)
        {
            // The slice is copied into a new array, so Data stays readable after the owner is
            // disposed. Count must not exceed the owner's memory length.
            return new GnssDataReceivedEventArgs(owner.Memory.Span.Slice(0, count).ToArray(), receiveTimeOffset)
            {
                _owner = owner
            };
        }

        /// <summary>
        /// Returns the buffer the arguments were created over, if any.
        /// </summary>
        public void Dispose()
        {
            _owner?.Dispose();
            // Clearing the field makes a second Dispose do nothing.
            _owner = null;
        }

        public string AsciiData
        {
            get
            {
                if (_nmea != null)
                {
                    return _nmea;
                }

                // A non-empty DecodedString wins over Data; an empty one falls through to decoding
                // the bytes.
                if (!string.IsNullOrEmpty(DecodedString))
                {
                    _nmea = DecodedString;
                    return _nmea;
                }

                if (Data != null)
                {
                    // The decoded string is cached, so later reads return the same instance
                    // without decoding again.
                    _nmea = Encoding.UTF8.GetString(Data, 0, Data.Length);
                    return _nmea;
                }

                return null;
            }
        }

        public byte[] Data { get; }

        public string DecodedString { get; }

        public DateTime ReceiveTime
        {
            // Recomputed on each read: with a 2 s offset and 3 s on the stopwatch, the result is
            // the current UTC time minus 5 s.
            get { return DateTime.UtcNow.Subtract(ReceiveTimeElapsed); }
        }

        public TimeSpan ReceiveTimeElapsed
        {
            get
            {
                if (_receiveTimeOffset.HasValue)
                {
                    // The offset adds to the stopwatch time, pushing the receive moment further
                    // into the past.
                    return _receiveStopwatch.Elapsed.Add(_receiveTimeOffset.Value);
                }

                return _receiveStopwatch.Elapsed;
            }
        }

        public bool ResetMessageOrder { get; set; }
    }
}
