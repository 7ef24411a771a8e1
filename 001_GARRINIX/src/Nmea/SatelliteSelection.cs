/*
 * Whether satellites are chosen manually, at zero, or automatically, at one.
 */
namespace GARRINIX.Nmea
{
    public enum SatelliteSelection
    {
        Manual = 0,
        Automatic = 1
    }
}
