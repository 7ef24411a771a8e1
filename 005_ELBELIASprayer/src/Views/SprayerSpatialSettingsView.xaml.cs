using System.Windows.Controls;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Sprayer.Views;

/// <summary>The view of <see cref="SprayerSpatialSettings" />; the view model is its data context.</summary>
public partial class SprayerSpatialSettingsView : UserControl, IView<SprayerSpatialSettings>
{
    public SprayerSpatialSettingsView()
    {
        InitializeComponent();
    }

    public SprayerSpatialSettings ViewModel => (SprayerSpatialSettings)DataContext;

    IViewModel? IView.ViewModel => ViewModel;

    public void BindViewModel(IViewModel viewModel) => DataContext = viewModel;
}
