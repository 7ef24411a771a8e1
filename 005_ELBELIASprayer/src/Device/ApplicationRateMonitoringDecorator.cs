/*
 * Wraps an existing sprayer actuator so that it can report application rate and flow rate, while
 * every actuator property and command is passed straight through to the wrapped instance. The
 * constructor builds an ApplicationRateSensorMonitor from the wrapped actuator, the
 * application-rate data source and the two threshold settings. The wrapper owns that monitor and
 * disposes it once, through an atomic flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Sprayer.Device.Actuators;

namespace ELBELIA.Sprayer.Device;

public sealed class ApplicationRateMonitoringDecorator : VCGActuatorCommandsWrapper<ISprayerActuator>,
    IApplicationRateMonitorable, ISprayerActuator
{
    /// <summary>
    /// Holds 0 while the object is live and 1 once it is disposed. It is only read or written
    /// through Interlocked, so when two Dispose calls race, exactly one of them sees 0.
    /// </summary>
    private int _disposed;

    public ApplicationRateMonitoringDecorator(
        ISprayerActuator sprayerActuator,
        IDataSourceProperty flowRateProperty,
        IDataSourceProperty applicationRateProperty,
        IDeviceSetting minThresholdProperty,
        IDeviceSetting maxThresholdProperty)
    {
        // The actuator is null-checked before the monitor is built, so the monitor is never
        // constructed with a null actuator.
        ActuatorImplementation = sprayerActuator ?? throw new ArgumentNullException(nameof(sprayerActuator));
        FlowRate = flowRateProperty ?? throw new ArgumentNullException(nameof(flowRateProperty));
        ApplicationRateMonitor = new ApplicationRateSensorMonitor(
            sprayerActuator, 
            applicationRateProperty, 
            minThresholdProperty, 
            maxThresholdProperty);
    }

    /// <summary>
    /// Comparing 1 with 1 works as an atomic read: if the flag is 1 it swaps 1 for 1, if it is 0
    /// the compare fails, and either way the stored value stays unchanged.
    /// </summary>
    public bool IsDisposed => Interlocked.CompareExchange(ref _disposed, 1, 1) == 1;

    public ApplicationRateSensorMonitor ApplicationRateMonitor { get; }

    public IDataSourceProperty FlowRate { get; }

    public override void Dispose()
    {
        // Return early if this object has already been disposed.
        if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0) return;

        // The flag exchange above lets only the first call get here, so the monitor is disposed at
        // most once.
        ApplicationRateMonitor.Dispose();
    }

    /// <summary>
    /// From here down each member forwards to the wrapped actuator. On/off state, boom data and
    /// turn-on/turn-off commands therefore come from it unchanged.
    /// </summary>
    public IModuleProtector Protector => ActuatorImplementation.Protector;
    public bool CanTurnOn() => ActuatorImplementation.CanTurnOn();
    public SprayerActuatorFunction ActuatorFunction => ActuatorImplementation.ActuatorFunction;
    public DeviceSetting<SprayerActuatorFunction> ActuatorFunctionProperty => 
        ActuatorImplementation.ActuatorFunctionProperty;
    public int BoomNumber => ActuatorImplementation.BoomNumber;
    public double BoomSpacing => ActuatorImplementation.BoomSpacing;
    public DeviceSetting<double> BoomSpacingProperty => ActuatorImplementation.BoomSpacingProperty;
    public bool IsOff => ActuatorImplementation.IsOff;
    public bool IsOffPending => ActuatorImplementation.IsOffPending;
    public bool IsOn => ActuatorImplementation.IsOn;
    public bool IsOnPending => ActuatorImplementation.IsOnPending;
    public Task ForceInvalidateSettings() => ActuatorImplementation.ForceInvalidateSettings();
    public SettingsChangeResult SetOpenStateTimePropertyIsAlwaysHidden(bool isHidden) => 
        ActuatorImplementation.SetOpenStateTimePropertyIsAlwaysHidden(isHidden);
    public Task TurnOff() => ActuatorImplementation.TurnOff();
    public Task TurnOn() => ActuatorImplementation.TurnOn();
}
