/*
 * Sensor data for one boom: its flow-rate and application-rate settings, its module number, and
 * flags marking the first and last sensor on that module. Flow rate is converted to application
 * rate from the plot width and drive speed. New readings arrive through ValuesReceived.
 */
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG;

namespace ELBELIA.Sprayer.Device.Sensors;

public interface IBoomSensorData : IDisposable
{
    IDeviceSetting ApplicationRateProperty { get; }


    int BoomNumber { get; }
    IDeviceSetting FlowRateProperty { get; }
    bool IsFirstSensorOnModule { get; }
    bool IsLastSensorOnModule { get; }
    int ModuleNumber { get; }
    /// <summary>
    /// Units follow the parameter names: meters for plot width and meters per second for drive
    /// speed.
    /// </summary>
    void ConfigureFlowRateToApplicationRateConversion(double plotWidthMeters, double driveSpeedMetersPerSecond);
    event EventHandler<BoomSensorDataReceivedEventArgs> ValuesReceived;
}
