using System.Windows.Controls;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Sprayer.Views;

/// <summary>The view of <see cref="TreatmentLegendViewModel" />; the view model is its data context.</summary>
public partial class TreatmentLegendView : UserControl, IView<TreatmentLegendViewModel>
{
    public TreatmentLegendView()
    {
        InitializeComponent();
    }

    public TreatmentLegendViewModel ViewModel => (TreatmentLegendViewModel)DataContext;

    IViewModel? IView.ViewModel => ViewModel;

    public void BindViewModel(IViewModel viewModel) => DataContext = viewModel;
}
