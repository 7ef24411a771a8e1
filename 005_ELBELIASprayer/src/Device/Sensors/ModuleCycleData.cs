/*
 * Holds the latest value of each sensor property for one cycle of one module, and is safe for
 * concurrent writers.
 */
using ELBELIA.Devices.DeviceProperties;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ELBELIA.Sprayer.Device.Sensors;

public record ModuleCycleData(int CycleNumber)
{
    private readonly ConcurrentDictionary<IDeviceProperty, double> _values = new();

    public IReadOnlyDictionary<IDeviceProperty, double> Values => _values;

    public void AddSensorData(IDeviceProperty property, double value)
    {
        // A repeated property overwrites its earlier value.
        _values[property] = value;
    }
}
