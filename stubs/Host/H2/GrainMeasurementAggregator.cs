// Stands in for the host's grain measurement aggregation (ELBELIA.Devices: GrainMeasurementAggregator and its
// enums): the values a grain gauge collects per observer for each data source, sub-samples of a cycle, cycle
// values and plot values, with the plot value of a property aggregated from its cycles (sum, mean, median, last)
// unless a plot value was given.
using System.Globalization;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices
{
    public enum GrainGageDataType
    {
        Cycle,
        Plot,
        SubCycle,
    }

    public enum AggregationMode
    {
        Sum,
        Mean,
        Median,
        Last,
    }

    public class GrainMeasurementAggregator
    {
        private readonly object _gate = new();
        private readonly Dictionary<string, AggregationMode> _modes = new();
        private readonly Dictionary<(string Property, int Observer), SortedDictionary<int, object?>> _cycles = new();
        private readonly Dictionary<(string Property, int Observer, int Cycle), List<double>> _subCycles = new();
        private readonly Dictionary<(string Property, int Observer), object?> _plots = new();

        /// <summary>The plot the aggregated values belong to.</summary>
        public int CurrentPlot { get; set; }

        public void AddAggregatedProperty(IDeviceProperty property, AggregationMode mode)
        {
            lock (_gate)
            {
                _modes[property.Name] = mode;
            }
        }

        public void RemoveAggregatedProperty(IDeviceProperty property)
        {
            lock (_gate)
            {
                _modes.Remove(property.Name);
                Remove(property.Name, null);
            }
        }

        public bool IsAggregated(IDeviceProperty property)
        {
            lock (_gate)
            {
                return _modes.ContainsKey(property.Name);
            }
        }

        /// <summary>Forgets everything collected for the observer.</summary>
        public void Reset(int observer)
        {
            lock (_gate)
            {
                Remove(null, observer);
            }
        }

        public void Reset()
        {
            lock (_gate)
            {
                _cycles.Clear();
                _subCycles.Clear();
                _plots.Clear();
            }
        }

        public void AddSubCycleData(IDeviceProperty property, int cycle, int observer, double value, bool onlyRecordOnFirstObserver = false)
        {
            if (onlyRecordOnFirstObserver && observer != 1)
            {
                return;
            }

            lock (_gate)
            {
                var key = (property.Name, observer, cycle);
                if (!_subCycles.TryGetValue(key, out var samples))
                {
                    _subCycles[key] = samples = new List<double>();
                }

                samples.Add(value);
                Cycles(property.Name, observer)[cycle] = Aggregate(property.Name, samples.Cast<object?>());
            }
        }

        public void AddCycleData(IDeviceProperty property, int cycle, int observer, object? value)
        {
            lock (_gate)
            {
                Cycles(property.Name, observer)[cycle] = value;
            }
        }

        /// <summary>Gives the plot value of the property for the observer (instead of aggregating its cycles).</summary>
        public void AddPlotData(IDeviceProperty property, int plot, int observer, object? value)
        {
            lock (_gate)
            {
                _plots[(property.Name, observer)] = value;
            }
        }

        /// <summary>The last cycle's value, or the plot value (given, else aggregated from the cycles).</summary>
        public object? GetValue(IDeviceProperty property, int observer, GrainGageDataType dataType)
        {
            lock (_gate)
            {
                var hasCycles = _cycles.TryGetValue((property.Name, observer), out var cycles) && cycles.Count > 0;
                switch (dataType)
                {
                    case GrainGageDataType.Cycle:
                        return hasCycles ? cycles!.Last().Value : null;
                    case GrainGageDataType.SubCycle:
                        var last = _subCycles.Where(s => s.Key.Property == property.Name && s.Key.Observer == observer)
                            .OrderBy(s => s.Key.Cycle).LastOrDefault().Value;
                        return last?.LastOrDefault();
                    default:
                        if (_plots.TryGetValue((property.Name, observer), out var plot))
                        {
                            return plot;
                        }

                        return hasCycles ? Aggregate(property.Name, cycles!.Values) : null;
                }
            }
        }

        private SortedDictionary<int, object?> Cycles(string property, int observer)
        {
            if (!_cycles.TryGetValue((property, observer), out var cycles))
            {
                _cycles[(property, observer)] = cycles = new SortedDictionary<int, object?>();
            }

            return cycles;
        }

        private object? Aggregate(string property, IEnumerable<object?> values)
        {
            var numbers = values.Where(v => v != null).Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToList();
            if (numbers.Count == 0)
            {
                return null;
            }

            var mode = _modes.GetValueOrDefault(property, AggregationMode.Last);
            switch (mode)
            {
                case AggregationMode.Sum:
                    return numbers.Sum();
                case AggregationMode.Mean:
                    return numbers.Average();
                case AggregationMode.Median:
                    numbers.Sort();
                    var middle = numbers.Count / 2;
                    return numbers.Count % 2 == 1 ? numbers[middle] : (numbers[middle - 1] + numbers[middle]) / 2;
                default:
                    return numbers[^1];
            }
        }

        private void Remove(string? property, int? observer)
        {
            foreach (var key in _cycles.Keys.Where(k => (property == null || k.Property == property) && (observer == null || k.Observer == observer)).ToList())
            {
                _cycles.Remove(key);
            }

            foreach (var key in _subCycles.Keys.Where(k => (property == null || k.Property == property) && (observer == null || k.Observer == observer)).ToList())
            {
                _subCycles.Remove(key);
            }

            foreach (var key in _plots.Keys.Where(k => (property == null || k.Property == property) && (observer == null || k.Observer == observer)).ToList())
            {
                _plots.Remove(key);
            }
        }
    }
}
