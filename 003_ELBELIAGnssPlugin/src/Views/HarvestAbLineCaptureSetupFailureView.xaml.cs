/*
 * A WPF control that displays a harvest AB-line capture setup failure and is tied to its view
 * model through the IView and IWinView interfaces. BindViewModel detaches event handlers from the
 * previous view model, then sets the new one as both the stored field and the DataContext on the
 * dispatcher thread, and subscribes to its Disposed and PropertyChanged events. The ViewModel
 * getter prefers the stored field and otherwise falls back to DataContext. The IWinView members
 * hand the control's own layout properties and events to code that holds only the interface.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Gnss.Plugin.Views;

[AutoView(typeof(ViewModels.HarvestAbLineCaptureSetupFailureViewModel))]
public partial class HarvestAbLineCaptureSetupFailureView : UserControl, IView<ViewModels.HarvestAbLineCaptureSetupFailureViewModel>, IWinView<ViewModels.HarvestAbLineCaptureSetupFailureViewModel>
{
    /// <summary>
    /// Set only by BindViewModel and checked before DataContext by the ViewModel getter; null
    /// before the first bind or after binding null.
    /// </summary>
    private ViewModels.HarvestAbLineCaptureSetupFailureViewModel _boundViewModel;

    public HarvestAbLineCaptureSetupFailureView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// When nothing has been bound, this reads DataContext instead, which yields null if
    /// DataContext holds any other type.
    /// </summary>
    public ViewModels.HarvestAbLineCaptureSetupFailureViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel IView.ViewModel => ViewModel;

    /// <summary>
    /// The handlers are removed from the current view model first, so rebinding stops the old one
    /// from calling into this view; passing null clears the binding.
    /// </summary>
    public void BindViewModel(ViewModels.HarvestAbLineCaptureSetupFailureViewModel viewModel)
    {
        if (ViewModel is not null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }
        // DataContext is a dependency property and must be set on the dispatcher thread;
        // Dispatcher.Invoke runs synchronously, so either branch returns with the binding already
        // applied.
        if (Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            DataContext = viewModel;
            if (viewModel is not null)
            {
                viewModel.Disposed += WhenViewModelDisposed;
                viewModel.PropertyChanged += WhenViewModelPropertyChanged;
            }
        }
        else
        {
            Dispatcher.Invoke(() =>
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;
                if (viewModel is not null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            });
        }
    }

    /// <summary>
    /// Reading DataContext also requires the dispatcher thread, so calls from other threads are
    /// marshalled through Invoke.
    /// </summary>
    private ViewModels.HarvestAbLineCaptureSetupFailureViewModel SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess()) return DataContext as ViewModels.HarvestAbLineCaptureSetupFailureViewModel;
        return Dispatcher.Invoke(() => DataContext as ViewModels.HarvestAbLineCaptureSetupFailureViewModel);
    }

    void IView.BindViewModel(IViewModel viewModel)
    {
        // The cast throws InvalidCastException for a view model of another type, while null passes
        // through and clears the binding.
        BindViewModel((ViewModels.HarvestAbLineCaptureSetupFailureViewModel)viewModel);
    }

    /// <summary>
    /// Only this handler is detached from the disposed view model; _boundViewModel and DataContext
    /// keep their values.
    /// </summary>
    private void WhenViewModelDisposed(object sender, EventArgs e)
    {
        if (sender is not ViewModels.HarvestAbLineCaptureSetupFailureViewModel viewModel) return;
        viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not ViewModels.HarvestAbLineCaptureSetupFailureViewModel viewModel) return;
    }

    /// <summary>
    /// Each IWinView member from here on forwards to the property or event of the same name on this
    /// control.
    /// </summary>
    double IWinView.ActualHeight => ActualHeight;

    double IWinView.ActualWidth => ActualWidth;

    double IWinView.Height
    {
        get => Height;
        set => Height = value;
    }

    HorizontalAlignment IWinView.HorizontalAlignment
    {
        get => HorizontalAlignment;
        set => HorizontalAlignment = value;
    }

    bool IWinView.IsFocused => IsFocused;

    bool IWinView.IsVisible => IsVisible;

    Thickness IWinView.Margin
    {
        get => Margin;
        set => Margin = value;
    }

    double IWinView.MaxHeight
    {
        get => MaxHeight;
        set => MaxHeight = value;
    }

    double IWinView.MaxWidth
    {
        get => MaxWidth;
        set => MaxWidth = value;
    }

    double IWinView.MinHeight
    {
        get => MinHeight;
        set => MinHeight = value;
    }

    double IWinView.MinWidth
    {
        get => MinWidth;
        set => MinWidth = value;
    }

    object IWinView.Tag
    {
        get => Tag;
        set => Tag = value;
    }

    VerticalAlignment IWinView.VerticalAlignment
    {
        get => VerticalAlignment;
        set => VerticalAlignment = value;
    }

    Visibility IWinView.Visibility
    {
        get => Visibility;
        set => Visibility = value;
    }

    double IWinView.Width
    {
        get => Width;
        set => Width = value;
    }

    bool IWinView.IsLoaded => IsLoaded;

    event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
    {
        add => DataContextChanged += value;
        remove => DataContextChanged -= value;
    }

    event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
    {
        add => IsVisibleChanged += value;
        remove => IsVisibleChanged -= value;
    }

    event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown
    {
        add => MouseDown += value;
        remove => MouseDown -= value;
    }

    event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp
    {
        add => MouseUp += value;
        remove => MouseUp -= value;
    }

    event RoutedEventHandler IWinView.Loaded
    {
        add => Loaded += value;
        remove => Loaded -= value;
    }
}
