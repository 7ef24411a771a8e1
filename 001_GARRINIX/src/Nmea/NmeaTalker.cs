/*
 * Talker choices Gp, Gn and Gl, numbered 0 to 2.
 */
namespace GARRINIX.Nmea
{
    public enum NmeaTalker
    {
        Gp = 0,
        Gn = 1,
        Gl = 2
    }
}
