/*
 * Hosts the actuator controls view model and exposes it through the view interfaces. BindViewModel
 * first unhooks the current view model, then stores the new one in a field and in DataContext on
 * the UI thread and subscribes to its Disposed and PropertyChanged events. The ViewModel property
 * prefers that field and otherwise reads DataContext, so a view model set only through XAML or
 * DataContext is still found. The IWinView members forward to the control's own inherited
 * properties and events.
 */
using System.ComponentModel;
using ELBELIA.Cone.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Cone.Views;

/// <summary>Interaction logic for actuator control view.</summary>
[AutoView(typeof(ActuatorControlsViewModel))]
public partial class ActuatorControlsView : IView<ActuatorControlsViewModel>, IWinView<ActuatorControlsViewModel>
{
    /// <summary>
    /// Set only by BindViewModel, and null until then; while set, it takes precedence over
    /// DataContext in ViewModel.
    /// </summary>
    private ActuatorControlsViewModel? _boundViewModel;

    /// <summary>Initialize a new instance of the <see cref="ActuatorControlsView"/>.</summary>
    public ActuatorControlsView()
    {
        InitializeComponent();
    }

    #region IView<ActuatorControlsViewModel> interface and related...

    /// <inheritdoc />
    public ActuatorControlsViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

    /// <inheritdoc />
    IViewModel IView.ViewModel => ViewModel!;

    /// <inheritdoc />
    public void BindViewModel(ActuatorControlsViewModel? viewModel)
    {
        // Unhooking before rebinding keeps a replaced view model from keeping handlers into this
        // view, and keeps a rebind of the same instance from subscribing twice; removing a handler
        // that was never added has no effect.
        if (ViewModel is not null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // DataContext is a dependency property and must be set on the dispatcher thread; from any
        // other thread the same steps run through Dispatcher.Invoke, which blocks the caller until
        // they finish.
        if (Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            // Passing null clears both the field and DataContext and attaches no handlers.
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
    /// Reads DataContext on the dispatcher thread, marshalling synchronously when needed, and
    /// yields null when DataContext is empty or holds another type.
    /// </summary>
    private ActuatorControlsViewModel? SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as ActuatorControlsViewModel;
        }

        return Dispatcher.Invoke(() => DataContext as ActuatorControlsViewModel);
    }

    /// <inheritdoc />
    void IView.BindViewModel(IViewModel? viewModel)
    {
        // The explicit cast throws InvalidCastException for a view model of another type, while
        // null passes through and clears the binding.
        BindViewModel((ActuatorControlsViewModel?)viewModel);
    }

    /// <summary>
    /// Removes only this handler from the disposed view model; the PropertyChanged subscription,
    /// the field and DataContext are left as they are.
    /// </summary>
    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (sender is not ActuatorControlsViewModel viewModel)
        {
            return;
        }

        viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not ActuatorControlsViewModel viewModel)
        {
            return;
        }
    }
    
    /// <inheritdoc />
    double IWinView.ActualHeight
    {
        // Each IWinView member is implemented explicitly and only forwards to the inherited
        // element member, so these values are reachable through the interface without changing the
        // control's public surface.
        get { return ActualHeight; }
    }

    /// <inheritdoc />
    double IWinView.ActualWidth
    {
        get { return ActualWidth; }
    }

    /// <inheritdoc />
    double IWinView.Height
    {
        get { return Height; }
        set { Height = value; }
    }

    /// <inheritdoc />
    System.Windows.HorizontalAlignment IWinView.HorizontalAlignment
    {
        get { return HorizontalAlignment; }
        set { HorizontalAlignment = value; }
    }

    /// <inheritdoc />
    bool IWinView.IsFocused
    {
        get { return IsFocused; }
    }

    /// <inheritdoc />
    bool IWinView.IsVisible
    {
        get { return IsVisible; }
    }

    /// <inheritdoc />
    System.Windows.Thickness IWinView.Margin
    {
        get { return Margin; }
        set { Margin = value; }
    }

    /// <inheritdoc />
    double IWinView.MaxHeight
    {
        get { return MaxHeight; }
        set { MaxHeight = value; }
    }

    /// <inheritdoc />
    double IWinView.MaxWidth
    {
        get { return MaxWidth; }
        set { MaxWidth = value; }
    }

    /// <inheritdoc />
    double IWinView.MinHeight
    {
        get { return MinHeight; }
        set { MinHeight = value; }
    }

    /// <inheritdoc />
    double IWinView.MinWidth
    {
        get { return MinWidth; }
        set { MinWidth = value; }
    }

    /// <inheritdoc />
    object IWinView.Tag
    {
        get { return Tag; }
        set { Tag = value; }
    }

    /// <inheritdoc />
    System.Windows.VerticalAlignment IWinView.VerticalAlignment
    {
        get { return VerticalAlignment; }
        set { VerticalAlignment = value; }
    }

    /// <inheritdoc />
    System.Windows.Visibility IWinView.Visibility
    {
        get { return Visibility; }
        set { Visibility = value; }
    }

    /// <inheritdoc />
    double IWinView.Width
    {
        get { return Width; }
        set { Width = value; }
    }
    
    /// <inheritdoc />
    bool IWinView.IsLoaded { get { return IsLoaded; } }
    
    /// <inheritdoc />
    event System.Windows.DependencyPropertyChangedEventHandler IWinView.DataContextChanged
    {
        // Add and remove pass the delegate straight to the control's own event, so a handler added
        // through the interface is raised by that event and can be removed through either path.
        add { DataContextChanged += value; }
        remove { DataContextChanged -= value; }
    }

    /// <inheritdoc />
    event System.Windows.DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
    {
        add { IsVisibleChanged += value; }
        remove { IsVisibleChanged -= value; }
    }

    /// <inheritdoc />
    event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown
    {
        add { MouseDown += value; }
        remove { MouseDown -= value; }
    }

    /// <inheritdoc />
    event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp
    {
        add { MouseUp += value; }
        remove { MouseUp -= value; }
    }

    /// <inheritdoc />
    event System.Windows.RoutedEventHandler IWinView.Loaded
    {
        add { Loaded += value; }
        remove { Loaded -= value; }
    }
    #endregion
}
