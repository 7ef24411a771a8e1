/*
 * Constellation identifiers with fixed values 0 to 6, with Gps at zero.
 */
namespace GARRINIX.Devices.Ublox
{
    public enum GnssConstellations
    {
        Gps = 0,
        Sbas = 1,
        Galileo = 2,
        BeiDou = 3,
        Imes = 4,
        Qzss = 5,
        Glonass = 6
    }
}
