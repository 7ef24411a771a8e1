/*
 * Defines the sprayer device and its firmware device. The device ties together the actuator
 * modules, actuators, booms, GNSS attachment, spray controller and stored settings. Timing and
 * speed values such as the lead times, durations and target drive speed each come as a plain value
 * paired with a DeviceSetting for editing. The firmware device owns the modules and actuators,
 * tracks whether all of them are connected, and syncs their settings. It also switches the digital
 * sensors on and off and sets the expected module count.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG;
using ELBELIA.Sprayer.Device.Actuators;
using ELBELIA.Sprayer.Device.Sensors;
using ELBELIA.Sprayer.Settings;
using ELBELIA.Gnss.Plugin;
using ELBELIA.Alta.Plugins;
using DorneBex.Core;
using SELVEREN.Common;
using GARRINIX.Units;

namespace ELBELIA.Sprayer.Device;

/// <summary>
/// Returned by SetActuatorOpenStateTimePropertyIsAlwaysHidden here and by
/// SetOpenStateTimePropertyIsAlwaysHidden on each actuator.
/// </summary>
public enum SettingsChangeResult { Ok, RequiresSettingsRefresh };
/// <summary>
/// The same mode is also read and saved through the map provider's GetSprayMode and SaveSprayMode.
/// </summary>
public enum SprayMode { Auto, Manual }

public interface ISprayerDevice : IAdvancedPlotCollector, ITraitRepetitionAware
{
    event EventHandler<ValueChangedEventArgs<IGnssAttachment>> GnssAttachmentChanged;


    event EventHandler SetupForCollection;
    int ActiveBoomCount { get; }
    IReadOnlyList<ISprayerActuatorModule> ActuatorModules { get; }
    IReadOnlyList<ISprayerActuator> Actuators { get; }
    ISprayerActuator AirActuator { get; }

    IReadOnlyList<ISprayerActuator> Booms { get; }
    PluginConfiguration Configuration { get; }

    int ConnectedModules { get; }
    DeviceSetting<int> ConnectedModulesProperty { get; }
    ISprayerActuator FlushActuator { get; }
    int FlushDuration { get; }
    IGnssAttachment GnssAttachment { get; }
    string ImagePath { get; }
    int PrimeDuration { get; }
    DevicePropertyGrouping SettingsGroup { get; }
    ISprayController SprayController { get; }
    ISprayerFirmwareDevice SprayerFirmwareDevice { get; }
    /// <summary>
    /// The only settable property on the device contract; the others are read-only.
    /// </summary>
    SprayMode SprayMode { get; set; }
    int StartLeadTime { get; }
    DeviceSetting<int> StartLeadTimeProperty { get; }
    int StopLeadTime { get; }
    DeviceSetting<int> StopLeadTimeProperty { get; }
    bool StopOnTime { get; }
    DeviceSetting<bool> StopOnTimeProperty { get; }
    SprayerDeviceSettings StoredSettings { get; }
    double TargetDriveSpeed { get; }
    DeviceSetting<double> TargetDriveSpeedProperty { get; }
    bool EnableAttachmentSensors { get; }
    DeviceSetting<int> FlushDurationProperty { get; }
    DeviceSetting<int> PrimeDurationProperty { get; }
    DeviceSetting<bool> ShowSpotSprayButtonProperty { get; }
    bool ShowSpotSprayButton { get; }
    IReadOnlyList<DeviceProperty<double>> FlowRateProperties { get; }
    DeviceProperty<double> PressureProperty { get; }
    IReadOnlyList<IBoomSensorData> BoomSensorDataList { get; }
    IReadOnlyList<DeviceProperty<double>> ApplicationRateProperties { get; }
    IReadOnlyList<ISprayerActuator> GetAirActuators();
    /// <summary>
    /// Booms are looked up by boom number, the same number each actuator exposes as BoomNumber.
    /// </summary>
    ISprayerActuator GetBoom(int boomNumber);
    double GetBoomSpacing(int boomNumber);
    /// <summary>
    /// Unlike GetBoomSpacing, this spacing is a total keyed by boom number rather than one boom's
    /// own spacing.
    /// </summary>
    double GetTotalBoomSpacing(int boomNumber);
    bool HasActiveBoom(int boomNumber);
    Task LoadSettingsFromDisk();
    /// <summary>
    /// Makes the given settings the stored ones (saved to the settings file) and applies them to the device.
    /// </summary>
    Task SaveAllSettingsAsync(SprayerDeviceSettings settings);
    void NotifyPlotCompleted();
    /// <summary>
    /// Starting a plot is awaitable, while NotifyPlotCompleted returns at once.
    /// </summary>
    Task NotifyPlotStarted();
    void RequestCycle();
}

public interface ISprayerFirmwareDevice : IVCGFirmwareDevice
{
    /// <summary>
    /// Both the device and the firmware device expose ActuatorModules and Actuators with the same
    /// element types.
    /// </summary>
    IReadOnlyList<ISprayerActuatorModule> ActuatorModules { get; }
    IReadOnlyList<ISprayerActuator> Actuators { get; }
    bool AllActuatorsConnected { get; }
    ELBELIA.Devices.VCG.VCG.DigitalInputMode DigitalInputMode { get; }
    bool IsEnabled { get; }
    SensorMonitor PressureMonitor { get; }

    Task DisableDigitalSensors();
    Task EnableDigitalSensors();
    void RefreshActuators();
    SettingsChangeResult SetActuatorOpenStateTimePropertyIsAlwaysHidden(bool isHidden);
    Task SetExpectedActuatorModuleCount(int expectedActuatorModuleCount);
    Task SyncSettings();
}
