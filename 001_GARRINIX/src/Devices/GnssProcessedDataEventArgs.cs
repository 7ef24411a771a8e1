/*
 * Presents either a parsed NMEA sentence or a non-NMEA message with its bytes in one shape for
 * listeners. Only the NMEA constructor sets IsNmea and takes Timestamp from the sentence's local
 * receive time. The two non-NMEA constructors set either a timestamp or a binary flag, and leave
 * the other null. Data and Message prefer the wrapped NMEA values and fall back to the stored
 * fields.
 */
namespace GARRINIX.Devices
{
    using System;
    using GARRINIX.Nmea;

    public class GnssProcessedDataEventArgs : EventArgs
    {
        private readonly byte[] _data;
        private readonly string _message;

        public GnssProcessedDataEventArgs(NmeaEventArgs nmeaEventArgs)
        {
            NmeaEventArgs = nmeaEventArgs;
            IsNmea = true;

            // A null argument still marks the instance as NMEA but leaves Timestamp, Data and
            // Message null.
            if (nmeaEventArgs != null)
            {
                Timestamp = nmeaEventArgs.LocalReceiveTime;
            }
        }

        /// <summary>
        ///     Non NMEA
        /// </summary>
        public GnssProcessedDataEventArgs(string message, byte[] data, DateTime receiveTime)
        {
            _message = message;
            _data = data;
            Timestamp = receiveTime;
        }

        /// <summary>
        ///     Non NMEA
        /// </summary>
        public GnssProcessedDataEventArgs(string message, byte[] data, bool? isBinary = null)
        {
            _message = message;
            _data = data;
            IsBinary = isBinary;
        }

        public byte[] Data
        {
            get
            {
                // For NMEA instances _data is never set, so a null RawData yields null.
                if (NmeaEventArgs != null && NmeaEventArgs.RawData != null)
                {
                    return NmeaEventArgs.RawData;
                }

                return _data;
            }
        }

        public bool? IsBinary { get; }

        public bool IsNmea { get; }

        public string Message
        {
            get
            {
                if (NmeaEventArgs != null && NmeaEventArgs.Message != null)
                {
                    return NmeaEventArgs.Message;
                }

                return _message;
            }
        }

        public NmeaEventArgs NmeaEventArgs { get; }

        public DateTime? Timestamp { get; }
    }
}
