/*
 * SBAS choices numbered in listed order, with Auto at zero.
 */
namespace GARRINIX.Devices
{
    public enum SBAS
    {
        Auto,
        EGNOS,
        GAGAN,
        MSAS,
        SDCM,
        WAAS,
        None
    }
}
