/*
 * Holds one plot cycle's data and, when logged, passes it to the map provider's LogCycleData.
 */
namespace ELBELIA.Sprayer.Device.Sensors;

using Alta.Logging;
using Alta.Map;
using Maps;

public record BackupCycleData(PlotPosition PlotPosition, int CycleNumber, CycleData CycleData, ISprayerMapProvider SprayerMapProvider): BackupData
{
    /// <inheritdoc />
    public override void Log()
    {
        SprayerMapProvider.LogCycleData(PlotPosition, CycleNumber, CycleData);
    }
}
