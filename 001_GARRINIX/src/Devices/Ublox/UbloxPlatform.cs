/*
 * Platform model values with explicit numbers. Nothing uses 1, so the values are 0 and 2 to 8.
 */
namespace GARRINIX.Devices.Ublox
{
    public enum UbloxPlatform
    {
        Portable = 0,
        Stationary = 2,
        Pedestrian = 3,
        Automotive = 4,
        Sea = 5,
        Airborne1G = 6,
        Airborne2G = 7,
        Airborne4G = 8
    }
}
