/*
 * Attaches a QuadFieldHostViewModel to a WPF user control and presents the control through
 * IWinView. A bind first removes this view's handlers from the current view model. It then runs
 * the assignment of the field and DataContext, plus the new subscriptions, on the dispatcher
 * thread, marshalling there when called from elsewhere. ViewModel is resolved from the stored
 * field first and from DataContext second.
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
  [AutoView(typeof(QuadFieldHostViewModel))]
  public partial class QuadFieldHostView : UserControl, IWinView<QuadFieldHostViewModel>
  {
    public QuadFieldHostView()
    {
      InitializeComponent();
    }

    /// <summary>
    /// The stored field wins, so a later direct change to DataContext is ignored here once
    /// BindViewModel has stored a non-null view model.
    /// </summary>
    public QuadFieldHostViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel IView.ViewModel => ViewModel;

    /// <summary>
    /// Holds the last non-null or null value given to BindViewModel, and stays null before any
    /// bind.
    /// </summary>
    private QuadFieldHostViewModel? _boundViewModel;

    public void BindViewModel(QuadFieldHostViewModel viewModel)
    {
      // Removing the handlers before adding them keeps a repeated bind of the same instance from
      // doubling the subscriptions.
      if (ViewModel != null)
      {
        ViewModel.Disposed -= WhenViewModelDisposed;
        ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
      }

      // When the caller is already on the UI thread the work runs inline; otherwise Invoke runs it
      // there synchronously. A null viewModel empties DataContext and attaches nothing.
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

    private QuadFieldHostViewModel? SafeCastDataContext()
    {
      if (Dispatcher.CheckAccess())
        return DataContext as QuadFieldHostViewModel;
      return Dispatcher.Invoke(() => DataContext as QuadFieldHostViewModel);
    }

    void IView.BindViewModel(IViewModel viewModel)
    {
      // The explicit cast lets null through as an unbind and throws InvalidCastException for any
      // other view model type.
      BindViewModel((QuadFieldHostViewModel)viewModel);
    }

    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
      // Ignores senders of other types. For a matching sender it drops just this handler, leaving
      // PropertyChanged attached and the field unchanged.
      if (sender is not QuadFieldHostViewModel viewModel)
        return;
      viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (sender is not QuadFieldHostViewModel viewModel)
        return;
    }

    /// <summary>
    /// The remaining members implement IWinView explicitly by delegating each property and event to
    /// the control's own WPF member of the same name.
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
