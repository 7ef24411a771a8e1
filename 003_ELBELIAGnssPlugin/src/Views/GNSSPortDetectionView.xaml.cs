/*
 * Code-behind for a WPF user control that presents a GNSSPortDetectionViewModel. BindViewModel
 * stores the model in _boundViewModel and DataContext on the control's dispatcher thread, and
 * moves the Disposed and PropertyChanged subscriptions from the previously bound model to the new
 * one. The ViewModel getter prefers the stored field and otherwise reads DataContext, also on the
 * UI thread. The IWinView members forward directly to the control's own layout properties and
 * events.
 */
#nullable enable

using System;
using System.Windows.Controls;
using System.Windows;
using DorneBex.Core;
using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Gnss.Plugin.Views;



[AutoView(typeof(GNSSPortDetectionViewModel))]
public partial class GNSSPortDetectionView : UserControl, IView<GNSSPortDetectionViewModel>, IWinView<GNSSPortDetectionViewModel>
{
    public GNSSPortDetectionView ()
    {
        InitializeComponent();
    }



    /// <summary>
    /// Set only by BindViewModel; while it is null, ViewModel falls back to whatever DataContext
    /// holds.
    /// </summary>
    private GNSSPortDetectionViewModel? _boundViewModel;


    #region IView<TViewModel> Implementation

    /// <summary>
    /// Yields null when nothing was bound and DataContext holds no GNSSPortDetectionViewModel, for
    /// example while it is still unset.
    /// </summary>
    public GNSSPortDetectionViewModel ViewModel
      => _boundViewModel ?? SafeCastDataContext();


    IViewModel IView.ViewModel => ViewModel;
    #endregion


    #region Public Methods

    public void BindViewModel (GNSSPortDetectionViewModel? viewModel)
    {
      // Read before any thread switch, so the previous model's handlers are detached even when the
      // call arrives from a worker thread; passing null unbinds the view and leaves no new
      // subscriptions.
      var oldViewModel = ViewModel;

      if (oldViewModel is not null)
      {
        oldViewModel.Disposed -= WhenViewModelDisposed;
        oldViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
      }


      // DataContext is a dependency property owned by the UI thread, so a caller on another thread
      // goes through Dispatcher.Invoke, which blocks until the lambda has run.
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
        // Same three steps as the branch above, run synchronously on the dispatcher thread.
        Dispatcher.Invoke(
          () =>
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
    #endregion


    #region Private Methods

    /// <summary>
    /// Returns null when DataContext is empty or holds any other type.
    /// </summary>
    private GNSSPortDetectionViewModel? SafeCastDataContext ()
    {
      if (Dispatcher.CheckAccess())
      {
        return DataContext as GNSSPortDetectionViewModel;
      }
      else
      {
        return Dispatcher.Invoke(
          () =>
          {
            return (DataContext as GNSSPortDetectionViewModel);
          });
      }
    }

    /// <summary>
    /// Non-generic entry point. A view model of another type throws InvalidCastException, while
    /// null passes the cast and unbinds the view.
    /// </summary>
    void IView.BindViewModel (IViewModel viewModel)
      => BindViewModel((GNSSPortDetectionViewModel)viewModel);

    /// <summary>
    /// Removes only the Disposed handler; the PropertyChanged subscription and _boundViewModel stay
    /// until BindViewModel runs again.
    /// </summary>
    private void WhenViewModelDisposed (object? sender, EventArgs e)
    {
      if (sender is not GNSSPortDetectionViewModel vm) return;

      vm.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged (object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (sender is not GNSSPortDetectionViewModel vm) return;
    }


    #endregion


    #region IWinView<TViewModel> / IWinView Implementation

    /// <summary>
    /// Each explicit IWinView member forwards to the same-named member that UserControl inherits,
    /// so reads, writes and event subscriptions act on this control itself.
    /// </summary>
    double IWinView.ActualHeight => this.ActualHeight;
    double IWinView.ActualWidth => this.ActualWidth;
    double IWinView.Height { get => this.Height; set => this.Height = value; }
    HorizontalAlignment IWinView.HorizontalAlignment { get => this.HorizontalAlignment; set => this.HorizontalAlignment = value; }
    bool IWinView.IsFocused => this.IsFocused;
    bool IWinView.IsVisible => this.IsVisible;
    Thickness IWinView.Margin { get => this.Margin; set => this.Margin = value; }
    double IWinView.MaxHeight { get => this.MaxHeight; set => this.MaxHeight = value; }
    double IWinView.MaxWidth { get => this.MaxWidth; set => this.MaxWidth = value; }
    double IWinView.MinHeight { get => this.MinHeight; set => this.MinHeight = value; }
    double IWinView.MinWidth { get => this.MinWidth; set => this.MinWidth = value; }
    object? IWinView.Tag { get => this.Tag; set => this.Tag = value; }
    VerticalAlignment IWinView.VerticalAlignment { get => this.VerticalAlignment; set => this.VerticalAlignment = value; }
    Visibility IWinView.Visibility { get => this.Visibility; set => this.Visibility = value; }
    double IWinView.Width { get => this.Width; set => this.Width = value; }
    bool IWinView.IsLoaded => this.IsLoaded;
    event DependencyPropertyChangedEventHandler IWinView.DataContextChanged { add => DataContextChanged += value; remove => DataContextChanged -= value; }
    event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged { add => IsVisibleChanged += value; remove => IsVisibleChanged -= value; }
    event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown { add => MouseDown += value; remove => MouseDown -= value; }
    event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp { add => MouseUp += value; remove => MouseUp -= value; }
    event RoutedEventHandler IWinView.Loaded { add => Loaded += value; remove => Loaded -= value; }
    #endregion
}
