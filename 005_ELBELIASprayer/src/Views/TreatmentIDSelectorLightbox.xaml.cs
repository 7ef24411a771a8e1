/*
 * Code-behind for the lightbox view. The bound view model is stored as the DataContext. ViewModel
 * reads it back, or returns null when the DataContext is not an IViewModel.
 */
using System.Windows.Controls;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Sprayer.Views
{
    public partial class TreatmentIDSelectorLightbox : UserControl, IView
    {
        public TreatmentIDSelectorLightbox()
        {
            InitializeComponent();
        }

        public IViewModel? ViewModel => DataContext as IViewModel;

        public void BindViewModel(IViewModel viewModel) => DataContext = viewModel;
    }
}
