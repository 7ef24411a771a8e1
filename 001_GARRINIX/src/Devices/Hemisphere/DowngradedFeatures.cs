/*
 * Rate values in hertz; each member's number equals its rate.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public enum DowngradedFeatures
    {
        OneHz = 1,
        TwoHz = 2,
        FiveHz = 5
    }
}
