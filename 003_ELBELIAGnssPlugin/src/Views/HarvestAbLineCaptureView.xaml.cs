using System.Windows.Controls;
using ELBELIA.Alta.Views;

namespace ELBELIA.Gnss.Plugin.Views
{
    public partial class HarvestAbLineCaptureView : IView
    {
        public HarvestAbLineCaptureView()
        {
            // The base class comes from the markup; this file only adds IView.
            InitializeComponent();
        }
    }
}
