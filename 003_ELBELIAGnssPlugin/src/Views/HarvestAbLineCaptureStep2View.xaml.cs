/*
 * Code-behind for the step-two user control; its constructor only loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Gnss.Plugin.Views
{
    public partial class HarvestAbLineCaptureStep2View : UserControl
    {
        public HarvestAbLineCaptureStep2View()
        {
            InitializeComponent();
        }
    }
}
