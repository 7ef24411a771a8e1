/*
 * Code-behind that only loads the view's XAML layout.
 */
using System.Windows.Controls;

namespace ELBELIA.Sprayer.Views
{
    public partial class SprayTreatmentIDSelectorView : UserControl
    {
        public SprayTreatmentIDSelectorView()
        {
            InitializeComponent();
        }
    }
}
