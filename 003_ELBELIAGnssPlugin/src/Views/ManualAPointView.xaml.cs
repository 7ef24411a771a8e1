/*
 * Hosts a ManualAPointStep view model in a WPF user control. BindViewModel stores the model, makes
 * it the DataContext and subscribes to its Disposed and PropertyChanged events, and it moves onto
 * the control's dispatcher thread when called from another thread. The ViewModel property uses the
 * stored reference first and otherwise reads DataContext on the UI thread. The IWinView members
 * pass straight through to the control's own size, layout, visibility and event members.
 */
using System.ComponentModel;
using System.Windows.Controls;
using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Gnss.Plugin.Views;

[AutoView(typeof(ManualAPointStep))]
public partial class ManualAPointView : UserControl, IView<ManualAPointStep>, IWinView<ManualAPointStep>
{
    /// <summary>
    /// Set only by BindViewModel; while it is null, ViewModel falls back to DataContext.
    /// </summary>
    private ManualAPointStep _boundViewModel;

    public ManualAPointView()
    {
        InitializeComponent();
    }

    #region View Contexts
    /// <summary>
    /// Yields null when nothing is bound and DataContext holds another type, because the fallback
    /// uses an as-cast.
    /// </summary>
    public ManualAPointStep ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel IView.ViewModel => ViewModel;
    #endregion

    #region Binding methods
    public void BindViewModel(ManualAPointStep viewModel)
    {
        // unhook any handlers left over from previous view model
        if (ViewModel != null)
        {
            // These removals run on the calling thread before any dispatching, and reading
            // ViewModel here may itself go through the dispatcher when no model was stored.
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // Dispatcher.Invoke is synchronous, so on either branch the new model is stored and
        // subscribed before this method returns. Passing null clears both the field and
        // DataContext and subscribes nothing.
        if (Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            DataContext = viewModel;
            if (viewModel != null)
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
                if (viewModel != null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            });
        }
    }

    /// <summary>
    /// DataContext belongs to the control's thread, so a read from another thread is dispatched and
    /// blocks until the UI thread answers.
    /// </summary>
    private ManualAPointStep SafeCastDataContext()
    {
        return Dispatcher.CheckAccess() ? DataContext as ManualAPointStep : Dispatcher.Invoke(() => DataContext as ManualAPointStep);
    }

    void IView.BindViewModel(IViewModel viewModel)
    {
        // Any model of another type makes this cast throw InvalidCastException, while null passes
        // through and unbinds.
        BindViewModel((ManualAPointStep)viewModel);
    }
    #endregion

    #region Event Handlers
    private void WhenViewModelDisposed(object sender, System.EventArgs e)
    {
        // Detaches only this handler from the disposed model, so that model does not call back
        // here again.
        if (sender is not ManualAPointStep viewModel) return;

        viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (sender is not ManualAPointStep viewModel) return;

    }
    #endregion

#region Proxy Properties
    /// <summary>
    /// Each member below forwards to the inherited UserControl member of the same name, so the
    /// interface reads and writes the live control values.
    /// </summary>
    double IWinView.ActualHeight => ActualHeight;
    double IWinView.ActualWidth => ActualWidth;

    double IWinView.Height
    {
        get => Height;
        set => Height = value;
    }

    System.Windows.HorizontalAlignment IWinView.HorizontalAlignment
    {
        get => HorizontalAlignment;
        set => HorizontalAlignment = value;
    }

    bool IWinView.IsFocused => IsFocused;

    bool IWinView.IsVisible => IsVisible;

    System.Windows.Thickness IWinView.Margin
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

    System.Windows.VerticalAlignment IWinView.VerticalAlignment
    {
        get => VerticalAlignment;
        set => VerticalAlignment = value;
    }

    System.Windows.Visibility IWinView.Visibility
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

    /// <summary>
    /// The add and remove accessors act directly on the control's own events, so unsubscribing
    /// through the interface removes the same delegate.
    /// </summary>
    event System.Windows.DependencyPropertyChangedEventHandler IWinView.DataContextChanged
    {
        add => DataContextChanged += value;
        remove => DataContextChanged -= value;
    }

    event System.Windows.DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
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

    event System.Windows.RoutedEventHandler IWinView.Loaded
    {
        add => Loaded += value;
        remove => Loaded -= value;
    }

    #endregion
}
