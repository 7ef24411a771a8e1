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

    #region IView Implementation

    private NtripInfoViewModel? _boundViewModel;

    /// <summary>
    ///     Gets a strongly-typed instance of the view model currently
    ///     assigned to this view.
    /// </summary>
    public NtripInfoViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

    /// <summary>
    ///     Gets an instance of the strongly-typed view model that
    ///     is assigned to this view.
    /// </summary>
    IViewModel IView.ViewModel => ViewModel;

    /// <summary>
    ///     Binds a specific instance of a view model to this view.
    /// </summary>
    /// <param name="viewModel">The view model to bind.</param>
    public void BindViewModel(NtripInfoViewModel viewModel)
    {
        if (ViewModel != null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
        }

        if (Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            DataContext = viewModel;

            if (viewModel != null)
            {
                viewModel.Disposed += WhenViewModelDisposed;
            }
        }
        else
        {
            Dispatcher.Invoke(() =>
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;

                if (viewModel != null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                }
            });
        }
    }

    /// <summary>
    ///     Safely casts the <code>DataContext</code> property of this view to
    ///     the strongly-typed view model associated with this view.
    /// </summary>
    private NtripInfoViewModel SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as NtripInfoViewModel;
        }

        return Dispatcher.Invoke(() => DataContext as NtripInfoViewModel);
    }

    void IView.BindViewModel(IViewModel viewModel)
    {
        BindViewModel((NtripInfoViewModel) viewModel);
    }

    /// <summary>
    ///     When the view model is disposed, unsubscribe this view from its events.
    /// </summary>
    private void WhenViewModelDisposed(object sender, System.EventArgs e)
    {
        if (sender is not NtripInfoViewModel viewModel)
        {
            return;
        }

        viewModel.Disposed -= WhenViewModelDisposed;
    }

    #endregion
}
