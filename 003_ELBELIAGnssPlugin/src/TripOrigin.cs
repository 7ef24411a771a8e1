/*
 * Selects the antenna position or the offset position as the trip origin.
 */
namespace ELBELIA.Gnss.Plugin
{
    public enum TripOrigin
    {
        AntennaPosition,

        OffsetPosition
    }
}
