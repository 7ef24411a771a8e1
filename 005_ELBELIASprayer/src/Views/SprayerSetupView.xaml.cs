using System.Windows.Controls;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Sprayer.ViewModels;

namespace ELBELIA.Sprayer.Views;

/// <summary>The view of <see cref="SprayerSetupViewModel" />; the view model is its data context.</summary>
public partial class SprayerSetupView : UserControl, IView<SprayerSetupViewModel>
{
    public SprayerSetupView()
    {
        InitializeComponent();
    }

    public SprayerSetupViewModel ViewModel => (SprayerSetupViewModel)DataContext;

    IViewModel? IView.ViewModel => ViewModel;

    public void BindViewModel(IViewModel viewModel) => DataContext = viewModel;
}
