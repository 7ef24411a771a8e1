/*
 * Bit mask of settings fields, with each primary member one bit. The value 512 has no name. The
 * second group reuses the same values, so Flags formatting may print either name for a bit.
 */
using System;

namespace GARRINIX.Devices.Ublox
{
    [Flags]
    public enum Nav5Bitfield
    {
        DynModel = 1,
        MinEl = 2,
        PosFixMode = 4,
        DrLim = 8,
        PosMask = 16,
        TimeMask = 32,
        StaticHoldMask = 64,
        DgpsMask = 128,
        CnoThreshold = 256,
        Utc = 1024,

        // Names NavigationEngineSettingsCommand uses for the same bits
        Dynamic = DynModel,
        MinElevation = MinEl,
        FixMode = PosFixMode,
        PositionMask = PosMask,
        StaticHoldMaxDistance = StaticHoldMask,
        DgpsValid = DgpsMask,
        CnoThresholdsValid = CnoThreshold
    }
}
