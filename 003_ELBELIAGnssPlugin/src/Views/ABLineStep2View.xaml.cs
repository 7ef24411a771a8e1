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
/// Interaction logic for ABLineStep2View.xaml
/// </summary>
[AutoView(typeof(ABLineStep2))]
public partial class ABLineStep2View : UserControl, IView<ABLineStep2>, IWinView<ABLineStep2>
{
    // Store the bound ViewModel
    private ABLineStep2 _boundViewModel;

    public ABLineStep2View()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The field set by BindViewModel wins. Until then the DataContext is read instead, so a
    /// context assigned in XAML still resolves. Null when neither holds an ABLineStep2.
    /// </summary>
    public new ABLineStep2 ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel IView.ViewModel => ViewModel;

    /// <summary>
    /// Binds this view to the provided view-model.
    /// </summary>
    /// <param name="viewModel">The view-model.</param>
    public void BindViewModel(ABLineStep2 viewModel)
    {
        // Ensure that the previously bound ViewModel doesn't see changes in the DataContext
        if (ViewModel != null)
        {
            // Unhook before rebinding so the old view model stops raising into this view.
            // Rebinding the same instance unhooks and then rehooks, so handlers never stack.
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // DataContext has thread affinity, so it is only ever set on the dispatcher thread.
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
            // Invoke blocks until the binding is done, so a caller on another thread returns with
            // the view already bound.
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
    private ABLineStep2 SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as ABLineStep2;
        }
        else
        {
            // Read the DataContext on the dispatcher thread
            return Dispatcher.Invoke<ABLineStep2>(() => DataContext as ABLineStep2);
        }
    }

    void IView.BindViewModel(IViewModel viewModel)
    {
        // A view model of another type throws InvalidCastException. Null passes through and clears
        // both the field and the DataContext.
        BindViewModel((ABLineStep2)viewModel);
    }

    /// <summary>
    /// Occurs when the ViewModel is disposed
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">The event arguments.</param>
    private void WhenViewModelDisposed(object sender, EventArgs e)
    {
        // Remove event handlers
        if (sender is not ABLineStep2 viewModel)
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
        if (sender is not ABLineStep2 viewModel)
        {
            return;
        }
    }
}
