using System.Windows.Controls;

namespace ELBELIA.Gnss.Plugin.Views;

/// <summary>
/// Interaction logic for ManualEmulatorNavigatorControl.xaml
/// </summary>
public partial class ManualEmulatorNavigatorControl : UserControl
{
    /// <summary>
    /// Parameterless, as creating the control from XAML requires.
    /// </summary>
    public ManualEmulatorNavigatorControl()
    {
        InitializeComponent();
    }
}
