/*
 * Monitors a pressure reading that is always expected to be on, so monitoring runs from
 * construction until disposal. A steady low mean reports BelowThreshold or UnexpectedOff.
 */
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Sprayer.Device.Actuators
{
    public sealed class PressureSensorMonitor : SensorMonitor
    {
        public PressureSensorMonitor(
            IDataSourceProperty sensorValueProperty,
            IDeviceSetting minThresholdProperty,
            IDeviceSetting maxThresholdProperty)
            : base(sensorValueProperty, minThresholdProperty, maxThresholdProperty)
        {
            EnableMonitoring();
        }

        protected override SensorValueExpectation GetExpectation()
        {
            return SensorValueExpectation.On;
        }
    }
}
