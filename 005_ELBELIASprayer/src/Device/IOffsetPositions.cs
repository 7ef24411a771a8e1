/*
 * Positions derived from GNSS for the antenna, the device, the booms and the projected lead-time
 * start and stop points. Also provides the average speed and per-boom range lookups for a
 * navigation direction.
 */
using ELBELIA.Alta.Navigation;
using GARRINIX.Positioning;
using GARRINIX.Units;

namespace ELBELIA.Sprayer.Device;

public interface IOffsetPositions
{
    GnssPosition? AntennaPosition { get; }
    GnssPosition? DevicePosition { get; }
    GnssPosition? LastBoomPosition { get; }
    GnssPosition? ProjectedStartLeadTimePosition { get; }
    GnssPosition? ProjectedStopLeadTimePosition { get; }
    Speed AverageSpeed { get; }
    /// <summary>
    /// Unlike the nullable positions above, a boom position is always returned.
    /// </summary>
    GnssPosition GetBoomPosition(int boomNumber);
    int? GetNextRangeForBoom(int boomNumber, NavigationDirection navigationDirection);
    int? GetRangeForBoom(int boomNumber);
    bool HeadingMatches(NavigationDirection navigationDirection);
}
