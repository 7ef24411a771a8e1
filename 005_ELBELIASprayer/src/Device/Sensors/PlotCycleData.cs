/*
 * Groups per-module cycle maps for one plot position and creates a module's map on first write or
 * on a new cycle. It can gather one cycle number across all of its modules.
 */
using DorneBex.Common;
using ELBELIA.Alta.Map;
using ELBELIA.Devices.DeviceProperties;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ELBELIA.Sprayer.Device.Sensors;

public record PlotCycleData(PlotPosition PlotPosition)
{
    private readonly ConcurrentDictionary<int, ModuleCycleDataMap> _moduleData = new();

    /// <summary>
    /// Takes the highest current cycle number among the modules. DefaultIfEmpty makes it 0 when no
    /// module exists yet.
    /// </summary>
    public int CycleCount => _moduleData.Values.Select(m => m.CurrentCycleNumber).DefaultIfEmpty().Max();

    public void AddCycleData(int moduleNumber, int cycleNumber, IDeviceProperty property, double value)
    {
        _moduleData
            .GetOrAdd(moduleNumber, static _ => new ModuleCycleDataMap())
            .AddCycleData(cycleNumber, property, value);
    }

    public bool TryGetModuleDataMap(int moduleNumber, out ModuleCycleDataMap? dataMap)
    {
        return _moduleData.TryGetValue(moduleNumber, out dataMap);
    }

    public int AddNewCycle(int moduleNumber)
    {
        // Each module numbers its cycles on its own, so two modules can be on different cycles.
        return _moduleData.GetOrAdd(moduleNumber, static _ => new ModuleCycleDataMap()).AddNewCycle();
    }

    public IEnumerable<ModuleCycleData> GetCycleData(int cycleNumber)
    {
        // Modules without that cycle number are left out, so the result can have fewer entries
        // than there are modules.
        return _moduleData.Values.Select(m => m.Cycles.GetValueOrDefault(cycleNumber)).NotNull();
    }
}
