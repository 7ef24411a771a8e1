/*
 * Map data for one plot. Creating it counts toward MapData.Pending until it is disposed.
 */
using ELBELIA.Alta.Map;
using System.Collections.Generic;

namespace ELBELIA.Sprayer.Device.Sensors;

public record PlotMapData(
    PlotPosition PlotPosition,
    PlotData PlotData,
    IReadOnlyList<CycleData> CycleData) : MapData;
