/*
 * Extends the generic actuator module with sprayer sensor settings. It holds read-only lists of
 * flow-rate, application-rate and threshold properties, a single set of pressure calibration and
 * threshold settings, and the boom sensor data. Two calls switch the digital sensors on and off.
 */
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG;
using ELBELIA.Sprayer.Device.Sensors;

namespace ELBELIA.Sprayer.Device.Actuators;

public interface ISprayerActuatorModule : IActuatorModule
{
    IReadOnlyList<DeviceSetting<double>> ApplicationRateMinimumThresholdProperties { get; }
    IReadOnlyList<DeviceSetting<double>> ApplicationRateMaximumThresholdProperties { get; }
    IReadOnlyList<DeviceProperty<double>> ApplicationRateProperties { get; }
    IReadOnlyList<IBoomSensorData> BoomSensorDataList { get; }
    IReadOnlyList<DeviceSetting<double>> FlowRateCoefficientProperties { get; }
    IReadOnlyList<DeviceProperty<double>> FlowRateProperties { get; }
    DeviceSetting<double> PressureCoefficientProperty { get; }
    DeviceSetting<double> PressureOffsetProperty { get; }
    DeviceSetting<double> PressureMinimumThresholdProperty { get; }
    DeviceSetting<double> PressureMaximumThresholdProperty { get; }
    DeviceProperty<double> PressureProperty { get; }

    void DisableDigitalSensors();
    void EnableDigitalSensors();
}
