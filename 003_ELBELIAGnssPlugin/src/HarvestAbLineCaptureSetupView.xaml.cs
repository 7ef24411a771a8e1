/*
 * Code-behind for a WPF user control that serves as an IView shell: callers hand any object to
 * SetInnerContent, which shows it in the inner content host.
 */
using System.Windows.Controls;
using ELBELIA.Alta.Views;

namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// Interaction logic for HarvestAbLineCaptureSetupView.xaml
    /// </summary>
    public partial class HarvestAbLineCaptureSetupView : UserControl, IView
    {
        public HarvestAbLineCaptureSetupView()
        {
            InitializeComponent();
        }

        public void SetInnerContent(object content)
        {
            InnerViewContentControl.Content = content;
        }
    }
}
