/*
 * Talker identifier choices, with Auto at zero and the others 1 to 5.
 */
namespace GARRINIX.Devices.Ublox
{
    public enum NmeaTalkerIds
    {
        Auto = 0,
        Gp = 1,
        Gl = 2,
        Gn = 3,
        Ga = 4,
        Gb = 5
    }
}
