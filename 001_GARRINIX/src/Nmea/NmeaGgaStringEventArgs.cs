/*
 * Event data that pairs one parsed GGA sentence with the optional local time it was received; both
 * values are fixed at construction.
 */
using System;

namespace GARRINIX.Nmea
{
    public class NmeaGgaStringEventArgs : EventArgs
    {
        #region Constructors

        public NmeaGgaStringEventArgs(NmeaStringGga ggaString, DateTime? localReceiveTime)
        {
            GgaString = ggaString;
            LocalReceiveTime = localReceiveTime;
        }

        #endregion
        #region Properties

        public NmeaStringGga GgaString { get; }

        public DateTime? LocalReceiveTime { get; }

        #endregion
    }
}
