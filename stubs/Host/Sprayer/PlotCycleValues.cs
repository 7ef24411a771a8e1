// Stands in for the host's collected-data records (ELBELIA.Alta.Map: CycleData, PlotData and the data-source values
// they carry), the plot pattern direction (ELBELIA.Alta.Navigation.PatternDirection) and the advanced plot
// collector contract (ELBELIA.Devices.IAdvancedPlotCollector).
using System.Collections.Immutable;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta.Map
{
    /// <summary>A data source's value for one cycle.</summary>
    public sealed record DataSourceCycleValue(DevicePropertyValueCapture Capture)
    {
        public static DataSourceCycleValue WithoutDependencies(IDeviceProperty property, object? value) =>
            new(new DevicePropertyValueCapture(property, value));
    }

    /// <summary>A data source's value for a whole plot.</summary>
    public sealed record DataSourcePlotValue(DevicePropertyValueCapture Capture)
    {
        public static DataSourcePlotValue WithoutDependencies(DevicePropertyValueCapture capture) => new(capture);
    }

    /// <summary>The values collected in one cycle of a plot.</summary>
    public sealed record CycleData(int CycleNumber, ImmutableList<DataSourceCycleValue> AdditionalData);

    /// <summary>The values collected for a whole plot.</summary>
    public sealed record PlotData(ImmutableList<DataSourcePlotValue> AdditionalData);
}

namespace ELBELIA.Alta.Navigation
{
    /// <summary>How the driving pattern crosses the field's plots.</summary>
    public enum PatternDirection
    {
        Forward,
        Opposite,
        Vertical,
    }
}

namespace ELBELIA.Devices
{
    /// <summary>A plot collector that runs its own collection (the host starts and stops it per plot).</summary>
    public interface IAdvancedPlotCollector : IPlotCollector
    {
    }
}
