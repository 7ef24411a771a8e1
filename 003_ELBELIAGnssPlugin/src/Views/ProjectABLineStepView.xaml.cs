/*
 * Connects a WPF user control to a ProjectABLine view model and exposes that control through
 * IWinView. BindViewModel first detaches its handlers from whatever view model is current. Then,
 * on the dispatcher thread, it stores the new view model, makes it the DataContext and attaches
 * Disposed and PropertyChanged handlers. The ViewModel property prefers the stored reference and
 * falls back to casting DataContext, so a view model placed directly in DataContext is still
 * returned.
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
  [AutoView(typeof(ProjectABLine))]
  public partial class ProjectABLineStepView : UserControl, IWinView<ProjectABLine>
  {
    public ProjectABLineStepView()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Reading DataContext from a worker thread goes through the dispatcher. The result is null
    /// when nothing is bound or when DataContext holds some other type.
    /// </summary>
    public ProjectABLine ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel IView.ViewModel => ViewModel;

    /// <summary>
    /// Only BindViewModel sets this. It stays null until the first bind and becomes null again
    /// after binding null.
    /// </summary>
    private ProjectABLine? _boundViewModel;

    public void BindViewModel(ProjectABLine viewModel)
    {
      // The getter may fall back to DataContext here, so handlers are removed from that object
      // too. This step runs on the calling thread, before the marshalled assignment below.
      if (ViewModel != null)
      {
        ViewModel.Disposed -= WhenViewModelDisposed;
        ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
      }

      // DataContext is a dependency property and may only be set on the thread that owns the
      // dispatcher, and Invoke blocks the caller until the work finishes. Passing null clears both
      // the field and DataContext and subscribes to nothing.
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

    private ProjectABLine? SafeCastDataContext()
    {
      if (Dispatcher.CheckAccess())
        return DataContext as ProjectABLine;
      return Dispatcher.Invoke(() => DataContext as ProjectABLine);
    }

    void IView.BindViewModel(IViewModel viewModel)
    {
      // A null argument passes the cast and unbinds, while any type other than ProjectABLine
      // throws InvalidCastException.
      BindViewModel((ProjectABLine)viewModel);
    }

    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
      // Only the Disposed handler is removed. The PropertyChanged handler and _boundViewModel keep
      // referring to the disposed object until the next BindViewModel.
      if (sender is not ProjectABLine viewModel)
        return;
      viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (sender is not ProjectABLine viewModel)
        return;
    }

    /// <summary>
    /// Each explicit member below reads, sets, adds to or removes from the UserControl member of
    /// the same name on this control.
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
