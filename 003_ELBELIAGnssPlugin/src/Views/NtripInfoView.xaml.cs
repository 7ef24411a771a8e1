using System.Windows;
using System.Windows.Controls;
using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Gnss.Plugin.Views;

/// <summary>
///     Interaction logic for Ntrip Information View.
/// </summary>
[AutoView(typeof(NtripInfoViewModel))]
public partial class NtripInfoView : IView<NtripInfoViewModel>
{
    public NtripInfoView()
    {
        // Subscribed before InitializeComponent so a data context set or inherited during
        // initialisation is still seen.
        DataContextChanged += WhenDataContextChanges;
        InitializeComponent();
        ConsoleTextBox.IsReadOnly = true;
        IsVisibleChanged += OnVisibilityChanged;
    }

    private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is NtripInfoViewModel vm)
        {
            // Mirrors visibility into the console model so it can tell whether the box is on
            // screen.
            vm.ConsoleViewModel.IsVisible = IsVisible;
        }
    }

    private void WhenDataContextChanges(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is NtripInfoViewModel vm)
        {
            // Runs on every data-context change, so a new view model gets this same console box.
            vm.ConsoleViewModel.LoadTextBox(ConsoleTextBox);
        }
    }
}
