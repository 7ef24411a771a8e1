using System.Windows.Controls;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Sprayer.ViewModels;

namespace ELBELIA.Sprayer.Views;

/// <summary>The view of <see cref="SprayerSensorsViewModel" />; the view model is its data context.</summary>
public partial class SprayerSensorsView : UserControl, IView<SprayerSensorsViewModel>
{
    public SprayerSensorsView()
    {
        InitializeComponent();
    }

    public SprayerSensorsViewModel ViewModel => (SprayerSensorsViewModel)DataContext;

    IViewModel? IView.ViewModel => ViewModel;

    public void BindViewModel(IViewModel viewModel) => DataContext = viewModel;
}
