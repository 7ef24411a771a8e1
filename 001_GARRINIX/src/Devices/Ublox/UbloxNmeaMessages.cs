/*
 * Byte-valued NMEA message identifiers. The values are fixed and not contiguous: 0 to 10, then 13,
 * 15, and 64 to 68.
 */
namespace GARRINIX.Devices.Ublox
{
    public enum UbloxNmeaMessages : byte
    {
        Dtm = 10,
        Gbq = 68,
        Gbs = 9,
        Gga = 0,
        Gll = 1,
        Glq = 67,
        Gnq = 66,
        Gns = 13,
        Gpq = 64,
        Grs = 6,
        Gsa = 2,
        Gst = 7,
        Gsv = 3,
        Rmc = 4,
        Txt = 65,
        Vlw = 15,
        Vtg = 5,
        Zda = 8
    }
}
