/*
 * Builds a SensorDataManager for the sprayer. All arguments are passed through unchanged except
 * the logger factory, from which a logger typed to SensorDataManager is created. The provider is
 * registered as a singleton.
 */
using System.Collections.Generic;
using ELBELIA.Alta;
using ELBELIA.Gnss.Plugin;
using ELBELIA.Sprayer.Maps;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Sprayer.Device.Sensors;

/// <summary>
/// Creates managers that handle sensor data processing.
/// </summary>
[Injectable<ISensorDataManagerProvider>(InjectAs.Singleton)]
public class SensorDataManagerProvider : ISensorDataManagerProvider
{
    /// <summary>
    /// The provider holds no fields and returns a new manager on every call, so managers share
    /// nothing through it.
    /// </summary>
    public SensorDataManager CreateSensorDataManager(
        ELBELIA.Devices.DeviceProperties.IDeviceProperty pressureProperty, 
        IReadOnlyList<IBoomSensorData> boomSensorDataList, int activeBoomCount,
        ISprayerMapProvider mapProvider, 
        PlotDimension plotDimensions,
        ITemplateContext templateContext,
        ILoggerFactory loggerFactory)
    {
        return new(
            pressureProperty,
            boomSensorDataList,
            activeBoomCount,
            mapProvider,
            plotDimensions,
            templateContext,
            loggerFactory.CreateLogger<SensorDataManager>());
    }
}
