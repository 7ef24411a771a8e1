/*
 * Shared enums for the status of monitored sensors, the function of an actuator and the expected
 * sensor value. Also a contract for items that expose an application-rate monitor and a flow-rate
 * source.
 */
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Sprayer.Device.Actuators
{
    public enum MonitoredSensorStatus { Off, InRange, BelowThreshold, AboveThreshold, UnexpectedOn, UnexpectedOff }
    public enum SprayerActuatorFunction { None, Boom, Air, Wash }
    public enum SensorValueExpectation { None, Off, On }

    public interface IApplicationRateMonitorable
    {
        ApplicationRateSensorMonitor ApplicationRateMonitor { get; }
        IDataSourceProperty FlowRate { get; }
    }
}
