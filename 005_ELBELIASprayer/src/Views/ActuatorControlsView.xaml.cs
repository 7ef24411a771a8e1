using System.Windows.Controls;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Sprayer.ViewModels;

namespace ELBELIA.Sprayer.Views;

/// <summary>The view of <see cref="ActuatorControlsViewModel" />; the view model is its data context.</summary>
public partial class ActuatorControlsView : UserControl, IView<ActuatorControlsViewModel>
{
    public ActuatorControlsView()
    {
        InitializeComponent();
    }

    public ActuatorControlsViewModel ViewModel => (ActuatorControlsViewModel)DataContext;

    IViewModel? IView.ViewModel => ViewModel;

    public void BindViewModel(IViewModel viewModel) => DataContext = viewModel;
}
