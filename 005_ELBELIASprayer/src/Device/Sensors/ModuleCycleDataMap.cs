/*
 * Stores one module's cycles by number, creating each cycle on first use. It also tracks the
 * module's current cycle number.
 */
using ELBELIA.Devices.DeviceProperties;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ELBELIA.Sprayer.Device.Sensors;

public record ModuleCycleDataMap
{
    private readonly ConcurrentDictionary<int, ModuleCycleData> _cycleData = new();

    public int CurrentCycleNumber { get; private set; }
    public IReadOnlyDictionary<int, ModuleCycleData> Cycles => _cycleData;
    /// <summary>
    /// Returns null when the current cycle has no entry. For example, this happens while
    /// CurrentCycleNumber is still 0 and no data was added for cycle 0.
    /// </summary>
    public ModuleCycleData Last => _cycleData.GetValueOrDefault(CurrentCycleNumber);

    public void AddCycleData(int cycleNumber, IDeviceProperty property, double value)
    {
        // Writing to any cycle number creates that cycle if needed, but does not move
        // CurrentCycleNumber.
        _cycleData
            .GetOrAdd(cycleNumber, c => new ModuleCycleData(c))
            .AddSensorData(property, value);
    }

    public bool TryGetCycleData(int cycleNumber, out ModuleCycleData? moduleCycleData)
    {
        return _cycleData.TryGetValue(cycleNumber, out moduleCycleData);
    }

    public int AddNewCycle()
    {
        // The number is incremented before use, so the first new cycle is 1. The increment is not
        // atomic, unlike the dictionary.
        var cycle = ++CurrentCycleNumber;
        _cycleData.GetOrAdd(cycle, static c => new ModuleCycleData(c));
        return cycle;
    }

    public bool IsEmpty() => _cycleData.Count == 0;
}
