/*
 * Declares the contracts for sprayer actuators that are guarded by a module protector, and for the
 * host that owns them. The protector caps how many actuators may act at once, with a configurable
 * limit and an event raised when it changes, and it offers awaitable open and close calls. Each
 * protected actuator exposes its protector and a CanTurnOn check. The sprayer actuator adds its
 * function, boom number, boom spacing and on/off states, including pending ones. The host lists
 * every actuator, exposes an observable list of the connected ones, and stores or queries their
 * settings.
 */
using DynamicData;
using ELBELIA.Devices;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Sprayer.Settings;

namespace ELBELIA.Sprayer.Device.Actuators;

public interface IModuleProtector
{
    int MaxSimultaneousActuations { get; }

    /// <summary>
    /// actuatorToClose defaults to null, so callers may ask without naming a particular actuator.
    /// </summary>
    bool CanCloseAnotherActuator(IVCGActuator? actuatorToClose = null);
    Task CloseActuatorSafely(IVCGActuator actuator);
    void ConfigureMaxSimultaneousActuations(int maxSimultaneousActuations);
    event EventHandler? MaxSimultaneousActuationsChanged;
    Task OpenActuatorSafely(IVCGActuator actuator);
    void RegisterActuator(IVCGActuator actuator);
}

public interface IProtectedActuator : IVCGActuatorCommands, IGateActuator
{
    IModuleProtector Protector { get; }
    bool CanTurnOn();
}

public interface ISprayerActuator : IProtectedActuator
{
    SprayerActuatorFunction ActuatorFunction { get; }
    DeviceSetting<SprayerActuatorFunction> ActuatorFunctionProperty { get; }
    int BoomNumber { get; }
    double BoomSpacing { get; }
    DeviceSetting<double> BoomSpacingProperty { get; }
    bool IsOff { get; }
    bool IsOffPending { get; }
    bool IsOn { get; }
    bool IsOnPending { get; }

    Task ForceInvalidateSettings();
    /// <summary>
    /// The result tells the caller whether a settings refresh is needed after the visibility
    /// change.
    /// </summary>
    SettingsChangeResult SetOpenStateTimePropertyIsAlwaysHidden(bool isHidden);
    Task TurnOff();
    Task TurnOn();
}

public interface ISprayerActuatorHost : IAsyncDisposable
{
    IReadOnlyList<ISprayerActuator> Actuators { get; }
    IObservableList<ISprayerActuator> ConnectedActuators { get; }
    int ExpectedModuleCount { get; set; }
    /// <summary>
    /// preserveBoomSpacingBoomNumberPairing is true unless the caller passes false.
    /// </summary>
    Task ApplyActuatorFunctions(bool preserveBoomSpacingBoomNumberPairing = true);
    Task InvalidateConnectedActuators();
    /// <summary>
    /// Each of the three settings calls reports its outcome as a bool.
    /// </summary>
    Task<bool> QueryMutableActuatorSettings();
    Task<bool> StoreImmutableActuatorSettings();
    Task<bool> StoreMutableActuatorSettings();
    Task Enable();
    Task Disable();
}
