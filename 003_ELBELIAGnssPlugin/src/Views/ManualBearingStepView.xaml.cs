/*
 * Presents a ManualBearingStep view model as a WPF user control. Binding runs on the control's
 * dispatcher thread. It records the model in a field, assigns it as DataContext and attaches
 * Disposed and PropertyChanged handlers, after first detaching them from whatever model was there
 * before. The ViewModel getter uses the recorded field and otherwise casts DataContext. The
 * IWinView implementation exposes the control's dimensions, alignment, visibility and input events
 * to code that works only through that interface.
 */
using System.ComponentModel;
using System.Windows.Controls;
using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Gnss.Plugin.Views;

[AutoView(typeof(ManualBearingStep))]
public partial class ManualBearingStepView : UserControl, IView<ManualBearingStep>, IWinView<ManualBearingStep>
{
    /// <summary>
    /// Assigned only inside BindViewModel; when it is null, the ViewModel getter reads DataContext
    /// instead.
    /// </summary>
    private ManualBearingStep _boundViewModel;

    public ManualBearingStepView()
    {
        InitializeComponent();
    }

    #region View Contexts
    /// <summary>
    /// Returns null if no model was bound and DataContext is not a ManualBearingStep, since the
    /// fallback is an as-cast.
    /// </summary>
    public ManualBearingStep ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel IView.ViewModel => ViewModel;
    #endregion

    #region Binding methods
    public void BindViewModel(ManualBearingStep viewModel)
    {
        // unhook any handlers left over from previous view model
        if (ViewModel != null)
        {
            // Detaching happens before the thread check, on whatever thread called. The ViewModel
            // read can marshal to the UI thread if the field is still empty.
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // Both branches do the same work; Invoke blocks until the UI thread has run it, so callers
        // see the binding complete on return. A null argument clears the field and DataContext and
        // attaches no handlers.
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
    /// DataContext must be read on the control's own thread, so this dispatches synchronously when
    /// called from another thread.
    /// </summary>
    private ManualBearingStep SafeCastDataContext()
    {
        return Dispatcher.CheckAccess() ? DataContext as ManualBearingStep : Dispatcher.Invoke(() => DataContext as ManualBearingStep);
    }

    void IView.BindViewModel(IViewModel viewModel)
    {
        // Throws InvalidCastException for a model of any other type; a null reference casts and
        // unbinds the view.
        BindViewModel((ManualBearingStep)viewModel);
    }
    #endregion

    #region Event Handlers
    private void WhenViewModelDisposed(object sender, System.EventArgs e)
    {
        // Removes just this subscription from the model that raised the event, so a disposed model
        // stops calling back.
        if (sender is not ManualBearingStep viewModel) return;

        viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (sender is not ManualBearingStep viewModel) return;

    }
    #endregion

#region Proxy Properties
    /// <summary>
    /// Every interface member from here forwards to the inherited control member of the same name,
    /// with no copy or extra state.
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
    /// Handlers added or removed through the interface go straight onto the control's own events,
    /// so a later remove matches the earlier add.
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
