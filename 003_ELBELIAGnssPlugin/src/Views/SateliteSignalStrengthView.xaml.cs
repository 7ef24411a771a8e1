/*
 * Code-behind for a user control whose data context is a single SatelliteData item. BindViewModel
 * unhooks the Disposed and PropertyChanged handlers from the current item. On the dispatcher
 * thread, it then records the new item in the private field and DataContext and hooks both events
 * on it. The ViewModel property returns the recorded item or, failing that, DataContext cast to
 * SatelliteData, read through the dispatcher when needed.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.Windows.Controls;

using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

using ELBELIA.Gnss.Plugin.ViewModels;

#endregion

namespace ELBELIA.Gnss.Plugin.Views;

/// <summary>
/// Interaction logic for SateliteSignalStrengthView.xaml
/// </summary>
[AutoView(typeof(SatelliteData))]
public partial class SateliteSignalStrengthView : UserControl, IView<SatelliteData>, IWinView<SatelliteData>
{
    #region Private Fields

    private SatelliteData? _boundViewModel = null;

    #endregion
    
    #region Constructors

    public SateliteSignalStrengthView() => InitializeComponent();

    #endregion

    #region Properties

    public SatelliteData ViewModel => 
        _boundViewModel ?? SafeCastDataContext();

    IViewModel IView.ViewModel => ViewModel;

    #endregion

    #region Public Methods

    public void BindViewModel(SatelliteData viewModel)
    {
        // The old item is found through ViewModel, so an item attached only via DataContext is
        // unhooked as well. A null argument leaves the control unbound.
        if (ViewModel != null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // Both branches run the same steps. Invoke is used off the UI thread because DataContext
        // may only be set on the dispatcher thread.
        if (Dispatcher.CheckAccess())
        {
            this._boundViewModel = viewModel;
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
                this._boundViewModel = viewModel;
                DataContext = viewModel;
                if (viewModel != null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            });
        }
    }
    
    #endregion

    #region Private Methods

    private SatelliteData? SafeCastDataContext() => 
        Dispatcher.CheckAccess() ? 
            DataContext as SatelliteData : 
            Dispatcher.Invoke(() => DataContext as SatelliteData);

    /// <summary>
    /// A null argument passes through the cast as null. Any other type that is not SatelliteData
    /// throws InvalidCastException.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => 
        BindViewModel((SatelliteData)viewModel);

    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (!(sender is SatelliteData viewModel))
        {
            return;
        }

        viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!(sender is SatelliteData viewModel))
        {
            return;
        }
    }

    #endregion
}
