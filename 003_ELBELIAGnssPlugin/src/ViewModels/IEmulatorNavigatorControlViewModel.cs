/*
 * Supplies the WPF control shown for an emulator navigator.
 */
using System.Windows.Controls;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
    public interface IEmulatorNavigatorControlViewModel
    {
        Control GetControl();
    }
}
