/*
 * A WPF user control that acts as the view for an ABLineStep1 view model and listens to that view
 * model's Disposed and PropertyChanged events. BindViewModel first detaches the handlers from the
 * current view model. It then stores the new instance in a field and in DataContext on the
 * dispatcher thread, marshalling there when called from another thread. The ViewModel property
 * prefers the explicitly bound instance and falls back to casting DataContext.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Gnss.Plugin.Views;

[AutoView(typeof(ABLineStep1))]
public partial class ABLineStep1View : UserControl, IWinView<ABLineStep1>
{
   private ABLineStep1? _boundViewModel;

   public ABLineStep1View()
   {
      InitializeComponent();
   }

   /// <summary>
   /// Yields null when nothing was bound and DataContext holds something other than an ABLineStep1.
   /// </summary>
   public ABLineStep1? ViewModel => _boundViewModel ?? SafeCastDataContext();
   IViewModel? IView.ViewModel => ViewModel;

   public void BindViewModel(ABLineStep1? viewModel)
   {
      // Unsubscribing first keeps a rebind from leaving the old instance calling into this view.
      if (ViewModel is not null)
      {
         ViewModel.Disposed      -= WhenViewModelDisposed;
         ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
      }

      // DataContext belongs to the dispatcher thread, so it is set directly only there and
      // otherwise through a synchronous Invoke.
      if (Dispatcher.CheckAccess())
      {
         _boundViewModel     = viewModel;
         DataContext         = viewModel;

         if (viewModel is not null)
         {
            viewModel.Disposed        += WhenViewModelDisposed;
            viewModel.PropertyChanged += WhenViewModelPropertyChanged;
         }
      }
      else
      {
         Dispatcher.Invoke(() =>
         {
            _boundViewModel        = viewModel;
            this.DataContext       = viewModel;

            if (viewModel is not null)
            {
               viewModel.Disposed        += WhenViewModelDisposed;
               viewModel.PropertyChanged += WhenViewModelPropertyChanged;
            }
         });
      }
   }

   private ABLineStep1? SafeCastDataContext()
   {
      // Reading DataContext is likewise limited to the dispatcher thread.
      if (Dispatcher.CheckAccess()) return DataContext as ABLineStep1;
      return Dispatcher.Invoke(() => DataContext as ABLineStep1);
   }

   /// <summary>
   /// A non-null view model of another type makes this cast throw InvalidCastException.
   /// </summary>
   void IView.BindViewModel(IViewModel? viewModel) => this.BindViewModel((ABLineStep1?)viewModel);

   private void WhenViewModelDisposed(object? sender, EventArgs e)
   {
      if (sender is not ABLineStep1 viewModel) return;

      // Only the Disposed handler is removed here, and the field and DataContext still reference
      // the disposed instance.
      viewModel.Disposed -= WhenViewModelDisposed;
   }

   private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
   {
      if (sender is not ABLineStep1 viewModel) return;
   }
}
