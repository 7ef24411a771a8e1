/*
 * Output protocol bits in a short; both set gives the value 3.
 */
using System;

namespace GARRINIX.Devices.Ublox
{
    [Flags]
    public enum OutPortProtoMask : short
    {
        OutUbx = 1,
        OutNmea = 2
    }
}
