/*
 * Connects an ABLineStep0 view model to this WPF control through DataContext and a cached field.
 * Subscriptions stay matched: rebinding first removes the handlers from the view model that was
 * bound before. Setting or reading DataContext is routed to the Dispatcher thread when called from
 * elsewhere.
 */
using System;
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Gnss.Plugin.ViewModels;

namespace ELBELIA.Gnss.Plugin.Views;

[AutoView(typeof(ABLineStep0))]
public partial class ABLineStep0View : UserControl, IView<ABLineStep0>, IWinView<ABLineStep0>
{
    private ABLineStep0? _boundViewModel;

    /// <summary>
    /// The field takes precedence. The DataContext cast covers a view model set without calling
    /// BindViewModel, and yields null if DataContext holds another type.
    /// </summary>
    public ABLineStep0 ViewModel => _boundViewModel ?? SafeCastDataContext();
    IViewModel IView.ViewModel => ViewModel;

    public ABLineStep0View()
    {
        InitializeComponent();
    }

    public void BindViewModel(ABLineStep0 viewModel)
    {
        // unsubscribe from previous ViewModel
        if (ViewModel is not null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        if (Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            DataContext = viewModel;

            // nullcheck before subscribing
            if (viewModel is not null)
            {
                viewModel.Disposed += WhenViewModelDisposed;
                viewModel.PropertyChanged += WhenViewModelPropertyChanged;
            }
        }
        else
        {
            // Invoke is synchronous, so the view model is bound before BindViewModel returns even
            // when called off the UI thread.
            Dispatcher.Invoke(() =>
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;

                // nullcheck before subscribing
                if (viewModel is not null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            });
        }
    }

    private ABLineStep0? SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as ABLineStep0;
        }

        return Dispatcher.Invoke(() => DataContext as ABLineStep0);
    }

    void IView.BindViewModel(IViewModel viewModel)
    {
        // Entry point for callers that hold only the non-generic IView. It forwards to the typed
        // overload.
        BindViewModel((ABLineStep0)viewModel);
    }

    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (sender is not ABLineStep0 viewModel)
            return;

        viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
    }

}
