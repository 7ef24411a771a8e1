/*
 * An emulator navigator whose Speed can be both read and set.
 */
namespace GARRINIX
{
    public interface ISpeedChangeableNavigatorEmulator : IEmulatorNavigator
    {
        double Speed { get; set; }
    }
}
