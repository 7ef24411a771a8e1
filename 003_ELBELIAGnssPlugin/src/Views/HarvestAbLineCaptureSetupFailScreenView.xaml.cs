/*
 * Code-behind for a fail-screen user control; it only loads the control's XAML layout.
 */
using System.Windows.Controls;

namespace ELBELIA.Gnss.Plugin.Views
{
    public partial class HarvestAbLineCaptureSetupFailScreenView : UserControl
    {
        public HarvestAbLineCaptureSetupFailScreenView()
        {
            InitializeComponent();
        }
    }
}
