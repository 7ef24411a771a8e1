/*
 * Code-behind for a user control that only loads its XAML layout and holds no state or logic of
 * its own.
 */
#region Using Directives

using System.Windows.Controls;

#endregion

namespace ELBELIA.Gnss.Plugin.Views;

/// <summary>
/// Interaction logic for SerpentineEmulatorNavigatorControl.xaml
/// </summary>
public partial class SerpentineEmulatorNavigatorControl : UserControl
{
       
    #region Constructors

    public SerpentineEmulatorNavigatorControl() => InitializeComponent();

    #endregion
}
