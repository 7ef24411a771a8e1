/*
 * Code-behind for a WPF user control that presents a HarvestAbLineCaptureSetupStep1ViewModel.
 * BindViewModel detaches the Disposed and PropertyChanged handlers from the model currently
 * returned by ViewModel, then stores the new model in _boundViewModel and DataContext on the
 * dispatcher thread and attaches the same handlers to it. The ViewModel getter uses the stored
 * field first and otherwise casts DataContext, marshalling that read to the UI thread. The
 * IWinView members pass straight through to the control's inherited properties and events.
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
using System.Windows.Input;

namespace ELBELIA.Gnss.Plugin.Views;



[AutoView(typeof(HarvestAbLineCaptureSetupStep1ViewModel))]
public partial class HarvestAbLineCaptureSetupStep1View : UserControl, IView<HarvestAbLineCaptureSetupStep1ViewModel>, IWinView<HarvestAbLineCaptureSetupStep1ViewModel>
{
    public HarvestAbLineCaptureSetupStep1View ()
    {
        InitializeComponent();
    }



    /// <summary>
    /// Null until BindViewModel supplies a model, in which case ViewModel reads DataContext
    /// instead.
    /// </summary>
    private HarvestAbLineCaptureSetupStep1ViewModel? _boundViewModel;


    #region IView<TViewModel> Implementation

    /// <summary>
    /// Can still be null when DataContext is unset or holds a different type.
    /// </summary>
    public HarvestAbLineCaptureSetupStep1ViewModel ViewModel
      => _boundViewModel ?? SafeCastDataContext();


    IViewModel IView.ViewModel => ViewModel;
    #endregion


    #region Public Methods

    public void BindViewModel (HarvestAbLineCaptureSetupStep1ViewModel? viewModel)
    {
      // Taken before any dispatch, so unsubscribing from the old model happens on the caller's
      // thread; if no model was bound, nothing is detached.
      var oldViewModel = ViewModel;

      if (oldViewModel is not null)
      {
        oldViewModel.Disposed -= WhenViewModelDisposed;
        oldViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
      }


      // CheckAccess is true only on the thread that owns this control; DataContext must be written
      // there, so other threads use a blocking Dispatcher.Invoke.
      if (Dispatcher.CheckAccess())
      {
        

        _boundViewModel = viewModel;
        DataContext = viewModel;

        // With a null argument the view ends up with an empty DataContext and no subscriptions.
        if (viewModel is not null)
        {
          viewModel.Disposed += WhenViewModelDisposed;
          viewModel.PropertyChanged += WhenViewModelPropertyChanged;
        }
      }
      else
      {
        // Repeats the assignment and subscription steps on the UI thread, returning only after
        // they finish.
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
    /// The as-cast gives null rather than throwing when DataContext is empty or of another type.
    /// </summary>
    private HarvestAbLineCaptureSetupStep1ViewModel? SafeCastDataContext ()
    {
      if (Dispatcher.CheckAccess())
      {
        return DataContext as HarvestAbLineCaptureSetupStep1ViewModel;
      }
      else
      {
        return Dispatcher.Invoke(
          () =>
          {
            return (DataContext as HarvestAbLineCaptureSetupStep1ViewModel);
          });
      }
    }

    /// <summary>
    /// Lets code holding the non-generic IView bind this control; any model other than a
    /// HarvestAbLineCaptureSetupStep1ViewModel throws InvalidCastException at the cast, and null is
    /// forwarded.
    /// </summary>
    void IView.BindViewModel (IViewModel viewModel)
      => BindViewModel((HarvestAbLineCaptureSetupStep1ViewModel)viewModel);

    /// <summary>
    /// Only the Disposed subscription is dropped here; DataContext, _boundViewModel and the
    /// PropertyChanged handler are left unchanged.
    /// </summary>
    private void WhenViewModelDisposed (object? sender, EventArgs e)
    {
      if (sender is not HarvestAbLineCaptureSetupStep1ViewModel vm) return;

      vm.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged (object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (sender is not HarvestAbLineCaptureSetupStep1ViewModel vm) return;
    }


    #endregion


    #region IWinView<TViewModel> / IWinView Implementation

    /// <summary>
    /// Explicit IWinView members, each forwarding to the same-named member UserControl inherits, so
    /// changes made through the interface apply to this control.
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
    event MouseButtonEventHandler IWinView.MouseDown { add => MouseDown += value; remove => MouseDown -= value; }
    event MouseButtonEventHandler IWinView.MouseUp { add => MouseUp += value; remove => MouseUp -= value; }
    event RoutedEventHandler IWinView.Loaded { add => Loaded += value; remove => Loaded -= value; }
    #endregion
}
