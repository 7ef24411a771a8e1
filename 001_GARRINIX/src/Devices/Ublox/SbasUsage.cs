/*
 * Byte-sized flags for SBAS use; None is zero and all set is 7.
 */
using System;

namespace GARRINIX.Devices.Ublox
{
    [Flags]
    public enum SbasUsage : byte
    {
        None = 0,
        Range = 1,
        DiffCorr = 2,
        Integrity = 4
    }
}
