using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Gnss.Plugin.Views;

/// <summary>
/// Interaction logic for FieldLayoutSelectionView.xaml
/// </summary>
[AutoView(typeof(FieldLayoutSelectionViewModel))]
public partial class FieldLayoutSelectionView :
    UserControl,
    INotifyPropertyChanged,
    IView<FieldLayoutSelectionViewModel>,
    IView,
    IWinView<FieldLayoutSelectionViewModel>,
    IWinView
{
    #region Members
    /// <summary>
    /// Backs Expanded. It starts true, so the pane opens expanded.
    /// </summary>
    private bool _expanded;
    private FieldLayoutSelectionViewModel _boundViewModel;
    #endregion

    #region Constructor
    public FieldLayoutSelectionView()
    {
        // Set before InitializeComponent, so bindings created while the XAML loads already read
        // Expanded as true.
        _expanded = true;
        InitializeComponent();
        // PreviewMouseDown tunnels, so it is raised before the button handles the press. It fires
        // for any mouse button, not only a left click.
        CollapseButton.PreviewMouseDown += new MouseButtonEventHandler(CollapseButtonOnClick);
        ExpandButton.PreviewMouseDown += new MouseButtonEventHandler(ExpandButtonOnClick);
    }
    #endregion

    #region Properties

    /// <summary>
    /// Pane expanded or not.
    /// </summary>
    public bool Expanded
    {
        get { return _expanded; }
        // Notifications are raised even when the value is unchanged. NotExpanded has no backing
        // field, so it needs its own notification here or its bindings go stale.
        set
        {
            _expanded = value;
            OnPropertyChanged("Expanded");
            OnPropertyChanged("NotExpanded");
        }
    }

    /// <summary>
    /// Computed from Expanded. Its only change notification comes from the Expanded setter.
    /// </summary>
    public bool NotExpanded => !Expanded;
    #endregion

    #region Notify Property Changed
    /// <summary>
    /// The view raises this for its own Expanded and NotExpanded properties. It is separate from
    /// the view model's PropertyChanged.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises the PropertyChanged event.
    /// </summary>
    /// <param name="propertyName"></param>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        // When no handler is attached, the ?. makes this a no-op.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion // Notify Property Changed

    #region Event handlers

    private void CollapseButtonOnClick(object sender, RoutedEventArgs routedEventArgs)
    {
        Expanded = false;
    }

    private void ExpandButtonOnClick(object sender, RoutedEventArgs routedEventArgs)
    {
        Expanded = true;
    }

    #endregion

    #region IView<FieldLayoutSelectionViewModel> Members

    /// <summary>
    /// The bound field wins over DataContext. Only when it is null is DataContext read and cast.
    /// </summary>
    public FieldLayoutSelectionViewModel ViewModel
    {
        get { return _boundViewModel ?? SafeCastDataContext(); }
    }

    IViewModel DorneBex.Mvvm.IView.ViewModel
    {
        get { return ViewModel; }
    }

    public void BindViewModel(FieldLayoutSelectionViewModel viewModel)
    {
        // Detach from the previous view model first, so its events stop reaching this view.
        // Reading ViewModel here may marshal to the UI thread through SafeCastDataContext.
        if (ViewModel != null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // DataContext can only be set on the thread that owns the control. Other threads run the
        // same steps through a synchronous Dispatcher.Invoke.
        if (Dispatcher.CheckAccess())
        {
            // The field and DataContext change together. Passing null clears both and attaches no
            // handlers.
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
    /// Gets the current DataContext cast as a ViewModel.
    /// </summary>
    private FieldLayoutSelectionViewModel SafeCastDataContext()
    {
        // Other threads get DataContext through a synchronous Invoke. The result is null when
        // DataContext is not this view model type.
        return Dispatcher.CheckAccess() ?
            DataContext as FieldLayoutSelectionViewModel :
            Dispatcher.Invoke(() => DataContext as FieldLayoutSelectionViewModel);
    }

    /// <summary>
    /// The cast throws InvalidCastException for other view model types. A null unbinds.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel)
    {
        BindViewModel((FieldLayoutSelectionViewModel)viewModel);
    }

    /// <summary>
    /// When the ViewModel is disposed.
    /// </summary>
    private void WhenViewModelDisposed(object sender, EventArgs e)
    {
        // Only the Disposed handler is removed. The field, DataContext and the PropertyChanged
        // handler stay until the next BindViewModel.
        var viewModel = sender as FieldLayoutSelectionViewModel;
        if (viewModel == null)
        {
            return;
        }

        viewModel.Disposed -= WhenViewModelDisposed;
    }

    /// <summary>
    /// When the ViewModel property changes.
    /// </summary>
    private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        var viewModel = sender as FieldLayoutSelectionViewModel;
        if (viewModel == null)
        {
            return;
        }
    }
    #endregion


    #region Composition

    #region Base IWinView members. (somewhat ghetto Composition)


    /// <summary>
    /// Gets the Actual Height.
    /// </summary>
    double IWinView.ActualHeight
    {
        // IWinView members forward to the control itself, so changes made through the interface
        // act on this control directly.
        get { return ActualHeight; }
    }

    /// <summary>
    /// Gets the Actual Width.
    /// </summary>
    double IWinView.ActualWidth
    {
        get { return ActualWidth; }
    }

    /// <summary>
    /// Gets or sets the Height.
    /// </summary>
    double IWinView.Height
    {
        get { return Height; }
        set { Height = value; }
    }

    /// <summary>
    /// Gets or sets the Horizontal Alignment.
    /// </summary>
    HorizontalAlignment IWinView.HorizontalAlignment
    {
        get { return HorizontalAlignment; }
        set { HorizontalAlignment = value; }
    }

    /// <summary>
    /// Gets the IsFocused value.
    /// </summary>
    bool IWinView.IsFocused
    {
        get { return IsFocused; }
    }

    /// <summary>
    /// Gets the IsVisible value.
    /// </summary>
    bool IWinView.IsVisible
    {
        get { return IsVisible; }
    }
    /// <summary>
    /// Gets or sets the Margin.
    /// </summary>
    Thickness IWinView.Margin
    {
        get { return Margin; }
        set { Margin = value; }
    }

    /// <summary>
    /// Gets or sets the Maximum Height.
    /// </summary>
    double IWinView.MaxHeight
    {
        get { return MaxHeight; }
        set { MaxHeight = value; }
    }

    /// <summary>
    /// Gets or sets the Maximum Width.
    /// </summary>
    double IWinView.MaxWidth
    {
        get { return MaxWidth; }
        set { MaxWidth = value; }
    }

    /// <summary>
    /// Gets or sets the Minimum Height.
    /// </summary>
    double IWinView.MinHeight
    {
        get { return MinHeight; }
        set { MinHeight = value; }
    }

    /// <summary>
    /// Gets or sets the Minimum Width.
    /// </summary>
    double IWinView.MinWidth
    {
        get { return MinWidth; }
        set { MinWidth = value; }
    }

    /// <summary>
    /// Gets or sets the Tag.
    /// </summary>
    object IWinView.Tag
    {
        get { return Tag; }
        set { Tag = value; }
    }

    /// <summary>
    /// Gets or sets the Vertical Alignment.
    /// </summary>
    VerticalAlignment IWinView.VerticalAlignment
    {
        get { return VerticalAlignment; }
        set { VerticalAlignment = value; }
    }

    /// <summary>
    /// Gets or sets the Visibility.
    /// </summary>
    Visibility IWinView.Visibility
    {
        get { return Visibility; }
        set { Visibility = value; }
    }

    /// <summary>
    /// Gets or sets the Width.
    /// </summary>
    double IWinView.Width
    {
        get { return Width; }
        set { Width = value; }
    }

    /// <summary>
    /// Gets the instantiation state which determines if the user interface has been completely loaded for operation.
    /// </summary>
    bool IWinView.IsLoaded
    {
        get { return IsLoaded; }
    }

    #endregion

    #region Base IWinView events. (somewhat ghetto Composition)

    /// <summary>
    /// Occurs when the binding value changes on this Control.
    /// </summary>
    event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
    {
        // Handlers go onto the control's own events, so removing one needs the same delegate
        // instance.
        add { DataContextChanged += value; }
        remove { DataContextChanged -= value; }
    }

    /// <summary>
    /// Occurs when the IsVisible property changes.
    /// </summary>
    event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
    {
        add { IsVisibleChanged += value; }
        remove { IsVisibleChanged -= value; }
    }

    /// <summary>
    /// Occurs when any mouse button is pressed when this Control has focus.
    /// </summary>
    event MouseButtonEventHandler IWinView.MouseDown
    {
        add { MouseDown += value; }
        remove { MouseDown -= value; }
    }

    /// <summary>
    /// Occurs when any mouse button is released when this Control has focus.
    /// </summary>
    event MouseButtonEventHandler IWinView.MouseUp
    {
        add { MouseUp += value; }
        remove { MouseUp -= value; }
    }

    /// <summary>
    /// Occurs when the layout and rendering of the user interface has been completed for operation.
    /// </summary>
    event RoutedEventHandler IWinView.Loaded
    {
        add { Loaded += value; }
        remove { Loaded -= value; }
    }

    #endregion
    #endregion
}
