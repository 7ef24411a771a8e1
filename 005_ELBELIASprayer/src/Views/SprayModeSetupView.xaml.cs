using System.Windows.Controls;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Sprayer.ViewModels;

namespace ELBELIA.Sprayer.Views;

/// <summary>The view of <see cref="SprayModeSetupViewModel" />; the view model is its data context.</summary>
public partial class SprayModeSetupView : UserControl, IView<SprayModeSetupViewModel>
{
    public SprayModeSetupView()
    {
        InitializeComponent();
    }

    public SprayModeSetupViewModel ViewModel => (SprayModeSetupViewModel)DataContext;

    IViewModel? IView.ViewModel => ViewModel;

    public void BindViewModel(IViewModel viewModel) => DataContext = viewModel;
}
