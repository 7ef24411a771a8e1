/*
 * Hosts a view model in a WPF user control and exposes the control through the IWinView interface.
 * BindViewModel unhooks the current view model's events, then stores the new one as both a field
 * and the DataContext and subscribes to its Disposed and PropertyChanged events, moving onto the
 * UI thread through the Dispatcher when called from another thread. The ViewModel property prefers
 * the stored field and falls back to casting DataContext. The explicit IWinView members forward to
 * the inherited element properties and events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Wpf;

namespace ELBELIA.Gnss.Plugin.Views;

[AutoView(typeof(ViewModels.HarvestAbLineCaptureSetupViewModel))]
public partial class HarvestAbLineCaptureSetupView : UserControl, IWinView<ViewModels.HarvestAbLineCaptureSetupViewModel>
{
    /// <summary>
    /// Set only by BindViewModel; while null, ViewModel reads DataContext instead.
    /// </summary>
    private ViewModels.HarvestAbLineCaptureSetupViewModel? _boundViewModel;

    public HarvestAbLineCaptureSetupView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A DataContext assigned without BindViewModel is still returned if it has this type; any
    /// other DataContext gives null.
    /// </summary>
    public ViewModels.HarvestAbLineCaptureSetupViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

    DorneBex.Mvvm.ViewModel.IViewModel? IView.ViewModel => ViewModel;

    public void BindViewModel(ViewModels.HarvestAbLineCaptureSetupViewModel viewModel)
    {
        // Unhooking first keeps a rebind, even of the same instance, from leaving handlers
        // attached twice.
        if (ViewModel is not null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // DataContext can only be set on the UI thread; Dispatcher.Invoke runs synchronously, so
        // the binding is in place when the method returns.
        if (Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            DataContext = viewModel;
            // A null passed through the IView overload survives the cast, so it clears the binding
            // without subscribing.
            if (viewModel is not null)
            {
                viewModel.Disposed += WhenViewModelDisposed;
                viewModel.PropertyChanged += WhenViewModelPropertyChanged;
            }
        }
        else
        {
            Dispatcher.Invoke(new Action(() => {
                _boundViewModel = viewModel;
                DataContext = viewModel;
                if (viewModel is not null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            }));
        }
    }

    /// <summary>
    /// Reading DataContext off the UI thread throws, so the read is marshalled to the dispatcher.
    /// </summary>
    ViewModels.HarvestAbLineCaptureSetupViewModel? SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess()) return DataContext as ViewModels.HarvestAbLineCaptureSetupViewModel;
        else return Dispatcher.Invoke(() => DataContext as ViewModels.HarvestAbLineCaptureSetupViewModel);
    }

    /// <summary>
    /// The cast throws InvalidCastException for a view model of any other type.
    /// </summary>
    void DorneBex.Mvvm.IView.BindViewModel(DorneBex.Mvvm.ViewModel.IViewModel viewModel) =>
        BindViewModel((ViewModels.HarvestAbLineCaptureSetupViewModel)viewModel);

    /// <summary>
    /// Detaches only this handler, and only from a sender of the expected type.
    /// </summary>
    private void WhenViewModelDisposed(object? sender, System.EventArgs e)
    {
        if (sender is not ViewModels.HarvestAbLineCaptureSetupViewModel viewModel) return;
        viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not ViewModels.HarvestAbLineCaptureSetupViewModel viewModel) return;
    }

    /// <summary>
    /// These explicit members expose the control's own layout properties and events through
    /// IWinView unchanged.
    /// </summary>
    double IWinView.ActualHeight => ActualHeight;

    double IWinView.ActualWidth => ActualWidth;

    double IWinView.Height { get => Height; set => Height = value; }

    HorizontalAlignment IWinView.HorizontalAlignment { get => HorizontalAlignment; set => HorizontalAlignment = value; }

    bool IWinView.IsFocused => IsFocused;

    bool IWinView.IsVisible => IsVisible;

    Thickness IWinView.Margin { get => Margin; set => Margin = value; }

    double IWinView.MaxHeight { get => MaxHeight; set => MaxHeight = value; }

    double IWinView.MaxWidth { get => MaxWidth; set => MaxWidth = value; }

    double IWinView.MinHeight { get => MinHeight; set => MinHeight = value; }

    double IWinView.MinWidth { get => MinWidth; set => MinWidth = value; }

    object? IWinView.Tag { get => Tag; set => Tag = value; }

    VerticalAlignment IWinView.VerticalAlignment { get => VerticalAlignment; set => VerticalAlignment = value; }

    Visibility IWinView.Visibility { get => Visibility; set => Visibility = value; }

    double IWinView.Width { get => Width; set => Width = value; }

    bool IWinView.IsLoaded => IsLoaded;

    event System.Windows.DependencyPropertyChangedEventHandler IWinView.DataContextChanged { add => DataContextChanged += value; remove => DataContextChanged -= value; }

    event System.Windows.DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged { add => IsVisibleChanged += value; remove => IsVisibleChanged -= value; }

    event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown { add => MouseDown += value; remove => MouseDown -= value; }

    event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp { add => MouseUp += value; remove => MouseUp -= value; }

    event System.Windows.RoutedEventHandler IWinView.Loaded { add => Loaded += value; remove => Loaded -= value; }
}
