/*
 * Input protocol bits stored in a short; combine members to enable several.
 */
using System;

namespace GARRINIX.Devices.Ublox
{
    [Flags]
    public enum InProtoMask : short
    {
        InUbx = 1,
        InNmea = 2,
        InRtcm = 4
    }
}
