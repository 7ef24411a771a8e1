using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;

namespace ELBELIA.Gnss.Plugin.Views;

/// <summary>
/// Interaction logic for FieldLayoutStep1View.xaml
/// </summary>
[AutoView(typeof(FieldLayoutStep1))]
public partial class FieldLayoutStep1View :
    UserControl,
    IView<FieldLayoutStep1>,
    IView,
    IWinView<FieldLayoutStep1>,
    IWinView
{
    #region Fields

    /// <summary>
    /// Set only by BindViewModel. While it is null, ViewModel falls back to DataContext.
    /// </summary>
    private FieldLayoutStep1 _boundViewModel;
    #endregion

    #region Constructor

    public FieldLayoutStep1View()
    {
        InitializeComponent();
    }
    #endregion

    #region IView<FieldLayoutStep1> Members

    public FieldLayoutStep1 ViewModel
    {
        // The bound field wins even if DataContext is later replaced. A null field causes
        // DataContext to be read and cast.
        get { return _boundViewModel ?? SafeCastDataContext(); }
    }

    IViewModel DorneBex.Mvvm.IView.ViewModel
    {
        get { return ViewModel; }
    }

    public void BindViewModel(FieldLayoutStep1 viewModel)
    {
        // Detach from the previous view model before switching, so its Disposed and
        // PropertyChanged events no longer reach this view. This read may marshal to the UI
        // thread.
        if (ViewModel != null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // DataContext is a dependency property and can only be set on the owning thread. Other
        // threads run the same steps through Dispatcher.Invoke, which blocks until they are done.
        if (Dispatcher.CheckAccess())
        {
            // The field and DataContext are set together. A null view model clears both and
            // attaches no handlers.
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
    private FieldLayoutStep1 SafeCastDataContext()
    {
        // Other threads read DataContext through a synchronous Invoke. The result is null when it
        // is not this view model type.
        return Dispatcher.CheckAccess() ?
            DataContext as FieldLayoutStep1 :
            Dispatcher.Invoke(() => DataContext as FieldLayoutStep1);
    }

    /// <summary>
    /// The direct cast throws InvalidCastException for any other view model type. A null passes
    /// through and unbinds.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel)
    {
        BindViewModel((FieldLayoutStep1)viewModel);
    }

    /// <summary>
    /// When the ViewModel is disposed.
    /// </summary>
    private void WhenViewModelDisposed(object sender, EventArgs e)
    {
        // Only the Disposed handler is removed here. The bound field, DataContext and the
        // PropertyChanged handler stay until BindViewModel runs again.
        var viewModel = sender as FieldLayoutStep1;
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
        FieldLayoutStep1 viewModel = sender as FieldLayoutStep1;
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
        // IWinView members forward to the control's own properties, so code holding only the
        // interface acts on this control directly.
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
        // Handlers go straight onto the control's own events, so removal needs the same delegate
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
