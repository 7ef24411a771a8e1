/*
 * Code-behind for a user control bound to a QuadFieldViewModel. BindViewModel first detaches the
 * event handlers from the current view model. It then works on the dispatcher thread: it stores
 * the new view model in both the private field and DataContext, subscribes to its events, and
 * passes it the spatial-field calculator from the SpatialFieldView element. The ViewModel property
 * returns the stored field if set, otherwise DataContext cast to QuadFieldViewModel, and it
 * marshals to the dispatcher when called from another thread.
 */
#region Imports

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
/// Interaction logic for QuadFieldView.xaml
/// </summary>
[AutoView(typeof(QuadFieldViewModel))]
public partial class QuadFieldView : UserControl, IView<QuadFieldViewModel>, IWinView<QuadFieldViewModel>
{
    #region Private Fields

    /// <summary>
    /// Set only by BindViewModel. While it is null, ViewModel reads DataContext instead, so a view
    /// model assigned purely through XAML is still found.
    /// </summary>
    private QuadFieldViewModel? _boundViewModel = null;

    #endregion

    #region Constructors

    public QuadFieldView() => InitializeComponent();
           
    #endregion

    #region Properties
    
    public QuadFieldViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();
    
    IViewModel IView.ViewModel => ViewModel;
    
    #endregion
    
    #region Public Methods

    public void BindViewModel(QuadFieldViewModel viewModel)
    {
        // ViewModel can be null here despite its non-nullable type: this happens when nothing is
        // bound and DataContext is not a QuadFieldViewModel. Passing null clears the binding
        // without subscribing anything.
        if (ViewModel != null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // DataContext and the named elements belong to the dispatcher thread, so a caller on
        // another thread blocks in Dispatcher.Invoke until the same steps have run there.
        if (Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            DataContext = viewModel;
            if (viewModel != null)
            {
                viewModel.Disposed += WhenViewModelDisposed;
                viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                OnViewModelBound(viewModel);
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
                    OnViewModelBound(viewModel);
                }
            });
        }
    }

    #endregion

    #region Private Methods

    private QuadFieldViewModel? SafeCastDataContext() => 
        Dispatcher.CheckAccess() ? 
            DataContext as QuadFieldViewModel : 
            Dispatcher.Invoke(() => DataContext as QuadFieldViewModel);

    /// <summary>
    /// A view model of any other type makes the cast throw InvalidCastException.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => 
        BindViewModel((QuadFieldViewModel)viewModel);

    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (!(sender is QuadFieldViewModel viewModel))
        {
            return;
        }
        
        viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!(sender is QuadFieldViewModel viewModel))
        {
            return;
        }
    }

    private void OnViewModelBound(QuadFieldViewModel viewModel)
    {
        viewModel.SpatialFieldCalculator = SpatialFieldView.SpatialFieldCalculator;
    }

    #endregion
}
