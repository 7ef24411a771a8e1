/*
 * Extends IEmulatorNavigator with a settable Heading, declared in the global namespace.
 */
using ELBELIA.Gnss.Plugin;

public interface IHeadingChangeableNavigatorEmulator : IEmulatorNavigator
{
    double Heading { get; set; }
}
