/*
 * Code-behind for a step-one user control; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ELBELIA.Gnss.Plugin.Views
{
    public partial class HarvestAbLineCaptureStep1View : UserControl
    {
        public HarvestAbLineCaptureStep1View()
        {
            InitializeComponent();
        }
    }
}
