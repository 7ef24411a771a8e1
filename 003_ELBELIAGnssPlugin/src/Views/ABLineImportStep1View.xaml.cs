/*
 * Binds an ABLineImportStep1 view model to this WPF control. BindViewModel detaches handlers from
 * the currently bound view model, stores the new one in a field and as DataContext, and attaches
 * Disposed and PropertyChanged handlers. Control state is touched only on the Dispatcher thread,
 * either directly or through a blocking Invoke.
 */
using System;
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Gnss.Plugin.ViewModels;

namespace ELBELIA.Gnss.Plugin.Views;

[AutoView(typeof(ABLineImportStep1))]
public partial class ABLineImportStep1View : UserControl, IView<ABLineImportStep1>, IWinView<ABLineImportStep1>
{
    private ABLineImportStep1? _boundViewModel;

    /// <summary>
    /// Uses the DataContext when BindViewModel has stored nothing, so a view model assigned only as
    /// DataContext is still returned.
    /// </summary>
    public ABLineImportStep1 ViewModel => _boundViewModel ?? SafeCastDataContext();
    IViewModel IView.ViewModel => ViewModel;

    public ABLineImportStep1View()
    {
        InitializeComponent();
    }

    public void BindViewModel(ABLineImportStep1 viewModel)
    {
        // unsubscribe from previous ViewModel
        if (ViewModel is not null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // DataContext may only be set on the thread that owns the control, so other threads wait
        // on Dispatcher.Invoke.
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

    private ABLineImportStep1? SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as ABLineImportStep1;
        }

        return Dispatcher.Invoke(() => DataContext as ABLineImportStep1);
    }

    void IView.BindViewModel(IViewModel viewModel)
    {
        // Throws InvalidCastException for a view model of another type, while null passes through
        // the cast.
        BindViewModel((ABLineImportStep1)viewModel);
    }

    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (sender is not ABLineImportStep1 viewModel)
            return;

        // The handler removes only its own Disposed subscription once that view model reports
        // disposal.
        viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
    }

}
