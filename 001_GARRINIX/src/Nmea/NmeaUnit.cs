/*
 * Unit of a reported value: feet, meters, or Unknown.
 */
namespace GARRINIX.Nmea
{
    public enum NmeaUnit
    {
        Feet = 0,
        Meters = 1,
        Unknown = 2
    }
}
