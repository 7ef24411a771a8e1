/*
 * UTC standard choices with explicit, non-contiguous values; Unspecified is zero.
 */
namespace GARRINIX.Devices.Ublox
{
    public enum UbloxUtcStandard
    {
        Unspecified = 0,
        USNO = 3,
        GLONASS = 6,
        BeiDou = 7
    }
}
