using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Gnss.Plugin.Views;

/// <summary>
/// Interaction logic for CompassRose.xaml
/// </summary>
public partial class CompassRose : UserControl
{
    public CompassRose()
    {
        // All content comes from CompassRose.xaml. This class adds no behaviour.
        InitializeComponent();
    }
}
