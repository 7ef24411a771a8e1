/*
 * Extends IEmulatorNavigator with a settable Speed, declared in the global namespace.
 */
using ELBELIA.Gnss.Plugin;

public interface ISpeedChangeableNavigatorEmulator : IEmulatorNavigator
{
    double Speed { get; set; }
}
