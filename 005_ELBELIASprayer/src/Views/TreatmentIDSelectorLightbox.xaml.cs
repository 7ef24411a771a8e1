using System.Windows.Controls;
using ELBELIA.Alta.Views;

namespace ELBELIA.Sprayer.Views
{
    public partial class TreatmentIDSelectorLightbox : UserControl, IView
    {
        public TreatmentIDSelectorLightbox()
        {
            // Implements IView so the overlay framework can host this control as a lightbox.
            InitializeComponent();
        }
    }
}
