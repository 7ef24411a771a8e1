/*
 * Binds a SpatialFieldViewModel to a WPF user control and hands that view model a
 * SpatialFieldCalculator taken from SpatialFieldView. BindViewModel unhooks the current view
 * model. Then, on the dispatcher thread, it records the new one, sets it as DataContext, hooks
 * Disposed and PropertyChanged, and finally calls OnViewModelBound. ViewModel returns the recorded
 * instance or, if there is none, whatever SpatialFieldViewModel sits in DataContext. The explicit
 * IWinView members pass straight through to the control.
 */
using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using System;
using System.Windows.Controls;

namespace ELBELIA.Gnss.Plugin.Views
{
  [AutoView(typeof(SpatialFieldViewModel))]
  public partial class ProjectedFieldView : UserControl, IWinView<SpatialFieldViewModel>
  {
    public ProjectedFieldView()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Falling back to DataContext means a view model assigned without BindViewModel is still
    /// returned. The value is null if neither source holds a SpatialFieldViewModel.
    /// </summary>
    public SpatialFieldViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel IView.ViewModel => ViewModel;

    private SpatialFieldViewModel? _boundViewModel;

    public void BindViewModel(SpatialFieldViewModel viewModel)
    {
      // Unhooking comes before the new subscriptions. Rebinding the same instance therefore leaves
      // exactly one Disposed handler and one PropertyChanged handler on it, not two of each.
      if (ViewModel != null)
      {
        ViewModel.Disposed -= WhenViewModelDisposed;
        ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
      }

      // Both branches do the same work. The else branch marshals it through Dispatcher.Invoke,
      // which waits for completion, because DataContext may only be changed on the UI thread.
      if (Dispatcher.CheckAccess())
      {
        _boundViewModel = viewModel;
        DataContext = viewModel;
        if (viewModel != null)
        {
          viewModel.Disposed += WhenViewModelDisposed;
          viewModel.PropertyChanged += WhenViewModelPropertyChanged;
          // Runs last, after DataContext and the handlers are in place. It is skipped when
          // unbinding with null, so nothing is assigned in that case.
          OnViewModelBound(viewModel);
        }
      }
      else
        Dispatcher.Invoke(() =>
        {
          _boundViewModel = viewModel;
          DataContext = viewModel;
          if (viewModel != null)
          {
            viewModel.Disposed += WhenViewModelDisposed;
            viewModel.PropertyChanged += WhenViewModelPropertyChanged;
            OnViewModelBound(viewModel);
          }
        });
    }

    private SpatialFieldViewModel? SafeCastDataContext()
    {
      if (Dispatcher.CheckAccess())
        return DataContext as SpatialFieldViewModel;
      return Dispatcher.Invoke(() => DataContext as SpatialFieldViewModel);
    }

    void IView.BindViewModel(IViewModel viewModel)
    {
      // Null passes the cast and unbinds, while a view model of any other type makes the cast
      // throw InvalidCastException.
      BindViewModel((SpatialFieldViewModel)viewModel);
    }

    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
      if (sender is not SpatialFieldViewModel viewModel)
        return;
      // Removes only this handler; the PropertyChanged subscription and _boundViewModel stay in
      // place.
      viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (sender is not SpatialFieldViewModel viewModel)
        return;
    }

    void OnViewModelBound(SpatialFieldViewModel viewModel)
    {
      // Called on the dispatcher thread in both BindViewModel branches, so SpatialFieldView is
      // read on the UI thread. Because the assignment repeats on every bind, each newly bound view
      // model receives the calculator that exists at bind time.
      viewModel.SpatialFieldCalculator = SpatialFieldView.SpatialFieldCalculator;
    }

    /// <summary>
    /// Every explicit member from here on forwards its get, set, add or remove directly to the
    /// inherited UserControl member with the same name.
    /// </summary>
    double IWinView.ActualHeight => ActualHeight;
    double IWinView.ActualWidth => ActualWidth;
    double IWinView.Height { get { return Height; } set { Height = value; } }
    System.Windows.HorizontalAlignment IWinView.HorizontalAlignment { get { return HorizontalAlignment; } set { HorizontalAlignment = value; } }
    bool IWinView.IsFocused => IsFocused;
    bool IWinView.IsVisible => IsVisible;
    double IWinView.MaxHeight { get { return MaxHeight; } set { MaxHeight = value; } }
    double IWinView.MaxWidth { get { return MaxWidth; } set { MaxWidth = value; } }
    double IWinView.MinHeight { get { return MinHeight; } set { MinHeight = value; } }
    double IWinView.MinWidth { get { return MinWidth; } set { MinWidth = value; } }
    object? IWinView.Tag { get { return Tag; } set { Tag = value; } }
    System.Windows.VerticalAlignment IWinView.VerticalAlignment { get { return VerticalAlignment; } set { VerticalAlignment = value; } }
    System.Windows.Visibility IWinView.Visibility { get { return Visibility; } set { Visibility = value; } }
    double IWinView.Width { get { return Width; } set { Width = value; } }
    bool IWinView.IsLoaded => IsLoaded;
    event System.Windows.DependencyPropertyChangedEventHandler? IWinView.IsVisibleChanged
    {
      add => base.IsVisibleChanged += value;
      remove => base.IsVisibleChanged -= value;
    }

    event System.Windows.DependencyPropertyChangedEventHandler? IWinView.DataContextChanged
    {
      add => base.DataContextChanged += value;
      remove => base.DataContextChanged -= value;
    }

    event System.Windows.Input.MouseButtonEventHandler? IWinView.MouseDown { add => MouseDown += value; remove => MouseDown -= value; }
    event System.Windows.Input.MouseButtonEventHandler? IWinView.MouseUp { add => MouseUp += value; remove => MouseUp -= value; }
    System.Windows.Thickness IWinView.Margin { get { return Margin; } set { Margin = value; } }
    event System.Windows.RoutedEventHandler? IWinView.Loaded { add => Loaded += value; remove => Loaded -= value; }
  }
}
