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
    public sealed record PlotData(ImmutableList<DataSourcePlotValue> AdditionalData)
    {
        /// <summary>A plot's own value (with its units and dependencies, if it has one) and the data sources' values.</summary>
        public PlotData(object? value, DevicePropertyUnits? units, IReadOnlyDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>? dependencyValues,
            ImmutableList<DataSourcePlotValue> additionalData)
            : this(additionalData)
        {
            Value = value;
            Units = units;
            DependencyValues = dependencyValues;
        }

        public object? Value { get; }
        public DevicePropertyUnits? Units { get; }
        public IReadOnlyDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>? DependencyValues { get; }
    }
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
    public interface IAdvancedPlotCollector : IPlotCollector, ICollectionInfo
    {
        /// <summary>The attachments (GNSS, sensors ...) attached to the collector.</summary>
        IReadOnlyList<IPlotCollectorAttachment> AttachedDevices { get; }

        string DisplayName { get; }

        event EventHandler<CollectionEventArgs>? PlotStarted;

        event EventHandler<CollectionEventArgs>? PlotCompleted;

        /// <summary>A screen claims the device while it writes the device's settings; false if another has it.</summary>
        Task<bool> ClaimAsync(object owner);

        Task<bool> TryReleaseClaimAsync(object owner);

        /// <summary>Asks the host to restart the device (disabled and enabled again).</summary>
        Task RequestRestartAsync();
    }
}
