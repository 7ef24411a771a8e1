using System;
using System.Windows;
using System.Windows.Controls;
using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Gnss.Plugin.Views;

/// <summary>
/// Interaction logic for ABLineStep3View.xaml
/// </summary>
[AutoView(typeof(ABLineStep3))]
public partial class ABLineStep3View : UserControl, IView<ABLineStep3>, IWinView<ABLineStep3>
{
    // Store the bound ViewModel
    private ABLineStep3 _boundViewModel;

    public ABLineStep3View()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Prefers the instance given to BindViewModel and otherwise falls back to the DataContext, so
    /// a context set from XAML still resolves. Null when neither is an ABLineStep3.
    /// </summary>
    public new ABLineStep3 ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel IView.ViewModel => ViewModel;

    /// <summary>
    /// Binds this view to the provided view-model.
    /// </summary>
    /// <param name="viewModel">The view-model.</param>
    public void BindViewModel(ABLineStep3 viewModel)
    {
        // Ensure that the previously bound ViewModel doesn't see changes in the DataContext
        if (ViewModel != null)
        {
            // Detach from the previous view model first so it no longer calls into this view.
            // Binding the same instance again detaches and reattaches, leaving one handler each.
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // DataContext belongs to the dispatcher thread and is only assigned there.
        if (Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            DataContext = viewModel;

            // Ensure that the current ViewModel receives events of disposal and changes to data context
            if (viewModel != null)
            {
                // Watch for changes / disposal
                viewModel.Disposed += WhenViewModelDisposed;
                viewModel.PropertyChanged += WhenViewModelPropertyChanged;
            }
        }
        else
        {
            // Synchronous, so when BindViewModel returns from a worker thread the view is already
            // bound.
            Dispatcher.Invoke(() =>
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;

                if (viewModel != null)
                {
                    // Watch for changes / disposal
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            });
        }
    }

    /// <summary>
    /// Gets the DataContext as a ViewModel, or null.
    /// </summary>
    private ABLineStep3 SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as ABLineStep3;
        }
        else
        {
            // Read the DataContext on the dispatcher thread
            return Dispatcher.Invoke<ABLineStep3>(() => DataContext as ABLineStep3);
        }
    }

    void IView.BindViewModel(IViewModel viewModel)
    {
        // Passing any other view-model type throws InvalidCastException. Null is allowed and
        // unbinds the view.
        BindViewModel((ABLineStep3)viewModel);
    }

    /// <summary>
    /// Occurs when the ViewModel is disposed
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">The event arguments.</param>
    private void WhenViewModelDisposed(object sender, EventArgs e)
    {
        // Remove event handlers
        if (sender is not ABLineStep3 viewModel)
        {
            return;
        }

        viewModel.Disposed -= WhenViewModelDisposed;
    }

    /// <summary>
    /// Occurs when a property of the ViewModel changes
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">The event arguments.</param>
    private void WhenViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Ignore property changes when the ViewModel is not the sender
        if (sender is not ABLineStep3 viewModel)
        {
            return;
        }
    }
}
