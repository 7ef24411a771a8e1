/*
 * Extension methods that switch a sprayer actuator off or on, then poll until no command is
 * pending and it shows the end state, within a timeout. Both throw if a command is already pending
 * and return true at once if the end state already holds.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.VCG.Commands;
namespace ELBELIA.Sprayer.Device.Actuators;
public static class SprayerActuatorExtensions
{
    /// <summary>
    /// True if any of the four pending flags is set; both waits use it for the entry check and the
    /// completion condition.
    /// </summary>
    private static bool HasPending(this IVCGActuatorCommands actuator)
    {
        return actuator.IsPending || actuator.ClosePending || actuator.OpenPending || actuator.CyclePending;
    }
    public static async Task<bool> TurnOffAsyncAndWaitForTransition(this ISprayerActuator actuator, TimeSpan? transitionTimeout = default)
    {
        if (actuator.HasPending())
            throw new ActuationException("The actuator has a pending operation");
        if (actuator.IsOpen)
            return true;
        // Default timeout is the open transition time, clamped at zero, plus 500 ms: 1200 gives
        // 1700 ms, -50 gives 500 ms.
        transitionTimeout ??= TimeSpan.FromMilliseconds(Math.Max(actuator.OpenTransitionTime, 0) + 500);
        await actuator.TurnOff();
        return await AsyncSpinWait.SpinUntil(() => !actuator.HasPending() && actuator.IsOpen, transitionTimeout.Value);
    }

    public static Task TurnOnAsync(this ISprayerActuator actuator) => actuator.TurnOn();

    public static async Task<bool> TurnOnAsyncAndWaitForTransition(this ISprayerActuator actuator, TimeSpan? transitionTimeout = default)
    {
        if (actuator.HasPending())
            throw new ActuationException("The actuator has a pending operation");
        if (actuator.IsClosed)
            return true;
        // Same default, built from the close transition time instead.
        transitionTimeout ??= TimeSpan.FromMilliseconds(Math.Max(actuator.CloseTransitionTime, 0) + 500);
        await actuator.TurnOnAsync();
        return await AsyncSpinWait.SpinUntil(() => !actuator.HasPending() && actuator.IsClosed, transitionTimeout.Value);
    }
}
