/*
 * Describes the cone planter device as a plot collector. It exposes the full actuator list and the
 * named cone, splitter and alley actuators, its controller and firmware device, GNSS attachment
 * and configuration. It also covers lead-time and alley-marker settings, plot start and completion
 * notifications, cycle requests and loading settings from disk.
 */
namespace ELBELIA.Cone.Device
{
    using ELBELIA.Alta.Plugins;
    using ELBELIA.Cone.Device.Actuators;
    using ELBELIA.Cone.Settings;
    using ELBELIA.Devices;
    using ELBELIA.Devices.DeviceProperties;
    using ELBELIA.Devices.VCG;
    using ELBELIA.Gnss.Plugin;

    public interface IConeDevice : IPlotCollector
    {
        IReadOnlyList<IPlanterActuator> Actuators { get; }

        IPlanterActuator AlleyActuator { get; }

        /// <summary>
        /// Each plain value in this interface is paired with a DeviceSetting property of the same
        /// type that exposes it as a device setting.
        /// </summary>
        int AlleyMarkerStartLeadTime { get; }

        DeviceSetting<int> AlleyMarkerStartLeadTimeProperty { get; }

        int AlleyMarkerStopLeadTime { get; }

        DeviceSetting<int> AlleyMarkerStopLeadTimeProperty { get; }

        IPlanterActuator ConeActuator { get; }

        IConeController ConeController { get; }

        IConeFirmwareDevice ConeFirmwareDevice { get; }

        int ConeStartLeadTime { get; }

        DeviceSetting<int> ConeStartLeadTimeProperty { get; }

        PluginConfiguration Configuration { get; }

        bool EnableAlleyMarker { get; }

        DeviceSetting<bool> EnableAlleyMarkerProperty { get; }

        IGnssAttachment GnssAttachment { get; }

        string ImagePath { get; }

        IActuatorModule PlanterActuatorModule { get; }

        /// <summary>
        /// The only plain value here with a setter; the other settings are read-only through this
        /// interface.
        /// </summary>
        int PlotsPerPass { get; set; }

        DeviceSetting<int> PlotsPerPassProperty { get; }

        IPlanterActuator SplitterActuator { get; }

        ConeDeviceSettings StoredSettings { get; }

        Task LoadSettingsFromDisk();

        Task NotifyPlotCompleted();

        Task NotifyPlotStarted();

        void RequestCycle();

        /// <summary>
        /// Nullable, so raising it needs a null check when nothing has subscribed.
        /// </summary>
        event EventHandler? SetupForCollection;
    }
}
