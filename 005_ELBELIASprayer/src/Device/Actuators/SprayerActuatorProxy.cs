/*
 * Wraps a VCG module's actuator commands and brackets settings invalidation with async Unregister
 * and Register events. This lets listeners detach before the base class invalidates settings and
 * reattach afterward. Whether the open-state time counts as advanced can be set from outside,
 * while transition settings always report advanced. Also defines the exception type for exceeding
 * the simultaneous-actuation limit.
 */
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Sprayer.Device.Actuators;

public class SprayerActuatorProxy : ActuatorCommandsBase<IVCGModule>
{
    /// <summary>
    /// Starts false, so open-state time is not advanced until
    /// SetOpenStateTimePropertyIsAdvanced(true) is called.
    /// </summary>
    private bool _openStateTimePropertyIsAdvanced;

    public SprayerActuatorProxy(short sdoIndex, int commandKey, IVCGModule module, byte gatewayNodeId, ILoggerFactory loggerFactory) : base(sdoIndex, commandKey, module, gatewayNodeId, loggerFactory)
    {

    }

    /// <summary>
    /// Returns this instance, typed as a component container.
    /// </summary>
    public IComponentContainer PropertyContainer => this;

    /// <summary>
    /// Public entry to the protected invalidation, so outside callers get the full unregister,
    /// invalidate, register sequence.
    /// </summary>
    public Task ForceInvalidateSettings()
    {
        return InvalidateSettings();
    }

    protected override async Task InvalidateSettings()
    {
        // Unregister handlers are awaited before the base invalidation runs, and Register handlers
        // only after it finishes.
        await Unregister.InvokeAsync(this, null);
        await base.InvalidateSettings();
        await Register.InvokeAsync(this, null);
    }

    protected override bool OpenStateIsAdvanced()
    {
        return _openStateTimePropertyIsAdvanced;
    }

    public event EventHandler<AsyncEventArgs>? Register;
    public void SetOpenStateTimePropertyIsAdvanced(bool isAdvanced)
    {
        _openStateTimePropertyIsAdvanced = isAdvanced;
    }

    /// <summary>
    /// Fixed at true, unlike the open-state flag, which can be changed.
    /// </summary>
    protected override bool TransitionSettingsIsAdvanced()
    {
        return true;
    }

    public event EventHandler<AsyncEventArgs>? Unregister;
}

public sealed class TooManySimultaneousActuationsException : Exception
{
    public TooManySimultaneousActuationsException()
    { }
    public TooManySimultaneousActuationsException(string message) : base(message)
    { }
    public TooManySimultaneousActuationsException(string message, Exception innerException) : base(message, innerException)
    { }
}
