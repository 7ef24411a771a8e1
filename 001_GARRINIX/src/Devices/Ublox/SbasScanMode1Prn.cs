/*
 * One bit per SBAS PRN from 120 to 151: bit n stands for PRN 120 plus n. The uint base lets Prn151
 * use bit 31 without giving a negative value. Example: Prn120 | Prn124 is 1 + 16 = 17.
 */
using System;

namespace GARRINIX.Devices.Ublox
{
    [Flags]
    public enum SbasScanMode1Prn : uint
    {
        Prn120 = 1u << 0,
        Prn121 = 1u << 1,
        Prn122 = 1u << 2,
        Prn123 = 1u << 3,
        Prn124 = 1u << 4,
        Prn125 = 1u << 5,
        Prn126 = 1u << 6,
        Prn127 = 1u << 7,
        Prn128 = 1u << 8,
        Prn129 = 1u << 9,
        Prn130 = 1u << 10,
        Prn131 = 1u << 11,
        Prn132 = 1u << 12,
        Prn133 = 1u << 13,
        Prn134 = 1u << 14,
        Prn135 = 1u << 15,
        Prn136 = 1u << 16,
        Prn137 = 1u << 17,
        Prn138 = 1u << 18,
        Prn139 = 1u << 19,
        Prn140 = 1u << 20,
        Prn141 = 1u << 21,
        Prn142 = 1u << 22,
        Prn143 = 1u << 23,
        Prn144 = 1u << 24,
        Prn145 = 1u << 25,
        Prn146 = 1u << 26,
        Prn147 = 1u << 27,
        Prn148 = 1u << 28,
        Prn149 = 1u << 29,
        Prn150 = 1u << 30,
        Prn151 = 1u << 31
    }
}
