/*
 * Carries one or more NMEA sentences as event data, with an optional device timestamp, an optional
 * local receive time and the raw bytes they came from. Every constructor leaves NmeaStrings as a
 * non-null list, possibly empty, so handlers can enumerate it without a null check. Message is the
 * only property that can be set after construction.
 */
using System;
using System.Collections.Generic;

namespace GARRINIX.Nmea
{
    public sealed class NmeaEventArgs : EventArgs
    {
        #region Constructors

        /// <summary>
        /// The cast to DateTime? makes this call bind to the sequence overload and not the
        /// single-string one; the result has an empty sentence list and no timestamps or raw data.
        /// </summary>
        public NmeaEventArgs() : this((DateTime?)null, null)
        {
        }

        public NmeaEventArgs(DateTime? timeStamp, IEnumerable<string> nmeaString, byte[] rawData = null, DateTime? localReceiveTime = null)
        {
            TimeStamp = timeStamp;
            // Copies the sequence into a new list, so later changes to the caller's collection do
            // not show here; a null sequence gives an empty list.
            NmeaStrings = nmeaString != null ? new List<string>(nmeaString) : new List<string>();
            RawData = rawData;
            LocalReceiveTime = localReceiveTime;
        }

        public NmeaEventArgs(string nmeaString, DateTime? timestamp = null, DateTime? localReceiveTime = null, byte[] rawData = null)
        {
            TimeStamp = timestamp;
            NmeaStrings = new List<string>();
            LocalReceiveTime = localReceiveTime;
            // A null sentence leaves the list empty instead of holding a null entry.
            if (nmeaString != null)
            {
                NmeaStrings.Add(nmeaString);
            }

            RawData = rawData;
        }

        /// <summary>
        /// Same as the overload above, with the raw bytes moved to second place so callers can pass
        /// them without naming the optional arguments.
        /// </summary>
        public NmeaEventArgs(string nmeaString, byte[] rawData, DateTime? timestamp = null, DateTime? localReceiveTime = null)
            : this(nmeaString, timestamp, localReceiveTime, rawData)
        {

        }

        #endregion
        #region Properties

        public DateTime? LocalReceiveTime { get; }

        public string Message { get; set; }

        public IList<string> NmeaStrings { get; }

        public byte[] RawData { get; }
        public DateTime? TimeStamp { get; }

        #endregion
    }
}
