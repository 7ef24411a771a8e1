/*
 * Kinds of position fix; Invalid is listed first, so a default-initialized value is Invalid.
 */
namespace GARRINIX.Positioning
{
    public enum FixQuality
    {
        Invalid,
        GPS,
        DGPS,
        PPS,
        RTK, 
        RTKFloat,
        DeadReckoning,
        Manual,
        Simulation,
        WAAS
    }
}
