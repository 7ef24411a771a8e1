using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Gnss.Plugin.Views;

/// <summary>
/// Interaction logic for ABLineStep4View.xaml
/// </summary>
[AutoView(typeof(ABLineStep4))]
public partial class ABLineStep4View : UserControl, INotifyPropertyChanged, IView<ABLineStep4>, IWinView<ABLineStep4>
{
    private bool _expanded;

    public ABLineStep4View()
    {
        // Set on the field before InitializeComponent, so XAML bindings first read the panel as
        // open and no PropertyChanged is raised.
        _expanded = true;
        InitializeComponent();
        // PreviewMouseDown tunnels, so the toggle fires on the press of any mouse button before
        // the button handles the event.
        CollapseButton.PreviewMouseDown += CollapseButtonOnClick;
        ExpandButton.PreviewMouseDown += ExpandButtonOnClick;
    }

    public bool Expanded
    {
        get => _expanded;
        set
        {
            // There is no equality check, so setting the same value still notifies.
            _expanded = value;
            OnPropertyChanged();
            // NotExpanded has no setter, so its change must be raised here alongside Expanded.
            OnPropertyChanged(nameof(NotExpanded));
        }
    }

    /// <summary>
    /// Always the inverse of Expanded.
    /// </summary>
    public bool NotExpanded => !Expanded;

    // Store the bound ViewModel
    private ABLineStep4 _boundViewModel;

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        // Null until a binding subscribes, hence the conditional call.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void CollapseButtonOnClick(object sender, RoutedEventArgs routedEventArgs)
    {
        Expanded = false;
    }

    private void ExpandButtonOnClick(object sender, RoutedEventArgs routedEventArgs)
    {
        Expanded = true;
    }

    public new ABLineStep4 ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel IView.ViewModel => ViewModel;

    /// <summary>
    /// Binds this view to the provided view-model.
    /// </summary>
    /// <param name="viewModel">The view-model.</param>
    public void BindViewModel(ABLineStep4 viewModel)
    {
        // Ensure that the previously bound ViewModel doesn't see changes in the DataContext
        if (ViewModel != null)
        {
            // Unhook the old view model so it no longer raises into this view. Rebinding the same
            // one unhooks and then rehooks once.
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // DataContext may only be set on the dispatcher thread.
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
            // Synchronous, so it returns only after the view is bound.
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
    private ABLineStep4 SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as ABLineStep4;
        }
        else
        {
            // Read the DataContext on the dispatcher thread
            return Dispatcher.Invoke<ABLineStep4>(() => DataContext as ABLineStep4);
        }
    }

    void IView.BindViewModel(IViewModel viewModel)
    {
        // Other view-model types throw InvalidCastException. Null clears the binding.
        BindViewModel((ABLineStep4)viewModel);
    }

    /// <summary>
    /// Occurs when the ViewModel is disposed
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">The event arguments.</param>
    private void WhenViewModelDisposed(object sender, EventArgs e)
    {
        // Remove event handlers
        if (sender is not ABLineStep4 viewModel)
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
        if (sender is not ABLineStep4 viewModel)
        {
            return;
        }
    }
}
