/*
 * An emulator navigator whose Heading can be both read and set.
 */
using GARRINIX;
using GARRINIX.Positioning;

namespace ELBELIA.Gnss.Plugin.Views
{
    public interface IHeadingChangeableNavigatorEmulator : IEmulatorNavigator
    {
        double Heading { get; set; }
    }
}
