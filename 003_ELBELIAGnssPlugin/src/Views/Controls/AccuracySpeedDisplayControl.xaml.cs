/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ELBELIA.Gnss.Plugin.Views.Controls
{
  /// <summary>
  /// Interaction logic for AccuracySpeedDisplayControl.xaml
  /// </summary>
  public partial class AccuracySpeedDisplayControl : UserControl
  {
    #region Constructors

    public AccuracySpeedDisplayControl()
    {
      InitializeComponent();
    }

    #endregion
  }
}
