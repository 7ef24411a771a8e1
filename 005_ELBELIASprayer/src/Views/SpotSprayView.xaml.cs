using System.Windows.Controls;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Sprayer.ViewModels;

namespace ELBELIA.Sprayer.Views;

/// <summary>The view of <see cref="SpotSprayViewModel" />; the view model is its data context.</summary>
public partial class SpotSprayView : UserControl, IView<SpotSprayViewModel>
{
    public SpotSprayView()
    {
        InitializeComponent();
    }

    public SpotSprayViewModel ViewModel => (SpotSprayViewModel)DataContext;

    IViewModel? IView.ViewModel => ViewModel;

    public void BindViewModel(IViewModel viewModel) => DataContext = viewModel;
}
