using ELBELIA.Alta.Map;
using ELBELIA.Sprayer.Maps;

namespace ELBELIA.Sprayer.Device.Sensors
{
    /// <summary>
    /// Provides a method to save data that was queued by the <see cref="SensorDataProducer"/>
    /// </summary>
    public abstract record SensorData
    {
        /// <summary>
        /// Saves the data that was queued by the <see cref="SensorDataProducer"/>
        /// </summary>
        public abstract void Save();
    }

    /// <summary>
    /// Computes and Saves Cycle Data
    /// </summary>
    /// <param name="PlotPosition">The plot position</param>
    /// <param name="CycleNumber">The cycle index</param>
    /// <param name="CycleData">The cycle device data</param>
    /// <param name="SprayerMapProvider">The map provider</param>
    public record CycleMapData(PlotPosition PlotPosition, int CycleNumber, Alta.Logging.CycleData CycleData, ISprayerMapProvider SprayerMapProvider) : MapData
    {
        /// <summary>
        /// Computes And Saves the given cycle data
        /// </summary>
        public override void Save()
        {
            // The cycle data is saved before the base save runs.
            SprayerMapProvider.SaveCycleData(PlotPosition, CycleNumber, CycleData);
            base.Save();
        }
    }

    /// <summary>
    /// Computes And Backs Up Plot Data
    /// </summary>
    /// <param name="PlotPosition">The plot position</param>
    /// <param name="PlotData">The Plot device data</param>
    /// <param name="SprayerMapProvider">The map provider</param>
    public record BackupPlotData(PlotPosition PlotPosition, Alta.Logging.PlotData PlotData, ISprayerMapProvider SprayerMapProvider) : BackupData
    {
        /// <summary>
        /// Computes And Backs Up the plot data
        /// </summary>
        public override void Log()
        {
            // Only logs the plot data as a backup; it does not save it to the map.
            SprayerMapProvider.LogPlotData(PlotPosition, PlotData);
        }
    }
}
