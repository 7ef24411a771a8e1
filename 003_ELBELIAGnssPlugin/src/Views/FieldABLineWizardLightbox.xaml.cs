using System;
using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Core;
using System.ComponentModel;
using System.Windows.Controls;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Wpf;

namespace ELBELIA.Gnss.Plugin.Views
{
    /// <summary>
    /// Field AB line wizard lightbox view.
    /// </summary>
    [AutoView(typeof(FieldABLineWizardViewModel))]
    public partial class FieldABLineWizardLightbox :
        UserControl,
        IView<FieldABLineWizardViewModel>,
        IView,
        IWinView<FieldABLineWizardViewModel>,
        IWinView
    {
        #region Fields

        /// <summary>
        /// Set only by BindViewModel. While it is null, ViewModel falls back to DataContext, so a
        /// view model assigned any other way is still reported.
        /// </summary>
        private FieldABLineWizardViewModel _boundViewModel;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public FieldABLineWizardLightbox()
        {
            InitializeComponent();
        }
        #endregion

        #region IView<FieldABLineWizardViewModel> Members

        public FieldABLineWizardViewModel ViewModel
        {
            // The bound field wins over DataContext even if DataContext is later replaced. Only a
            // null field causes DataContext to be read.
            get { return _boundViewModel ?? SafeCastDataContext(); }
        }

        IViewModel DorneBex.Mvvm.IView.ViewModel
        {
            get { return ViewModel; }
        }

        public void BindViewModel(FieldABLineWizardViewModel viewModel)
        {
            // Detach from the previous view model before switching, so its Disposed and
            // PropertyChanged events no longer reach this view. Reading ViewModel here may go
            // through SafeCastDataContext, which marshals to the UI thread.
            if (ViewModel != null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // DataContext is a dependency property and can only be set on the thread that owns the
            // control. On any other thread the same steps run through Dispatcher.Invoke.
            if (Dispatcher.CheckAccess())
            {
                // The field and DataContext are set together, so ViewModel reports the new
                // instance at once. Passing null clears both and attaches no handlers.
                _boundViewModel = viewModel;
                DataContext = viewModel;
                if (viewModel != null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            }
            else
            {
                // Invoke is synchronous, so the binding is complete when BindViewModel returns.
                // The calling thread blocks until the UI thread runs this.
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
        }

        /// <summary>
        /// Gets the current DataContext cast as a ViewModel.
        /// </summary>
        private FieldABLineWizardViewModel SafeCastDataContext()
        {
            // DataContext may only be read on the owning thread, so other threads get it through a
            // synchronous Invoke. The result is null when DataContext is not this view model type.
            return Dispatcher.CheckAccess() ?
                DataContext as FieldABLineWizardViewModel :
                Dispatcher.Invoke(() => DataContext as FieldABLineWizardViewModel);
        }

        /// <summary>
        /// The direct cast throws InvalidCastException for any other view model type. A null passes
        /// through and unbinds.
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel)
        {
            BindViewModel((FieldABLineWizardViewModel)viewModel);
        }

        /// <summary>
        /// When the ViewModel is disposed.
        /// </summary>
        private void WhenViewModelDisposed(object sender, EventArgs e)
        {
            // Only the Disposed handler is removed here. The PropertyChanged handler, the bound
            // field and DataContext stay as they are until BindViewModel is called again.
            var viewModel = sender as FieldABLineWizardViewModel;
            if (viewModel == null)
            {
                return;
            }

            viewModel.Disposed -= WhenViewModelDisposed;
        }

        /// <summary>
        /// When the ViewModel property changes.
        /// </summary>
        private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            FieldABLineWizardViewModel viewModel = sender as FieldABLineWizardViewModel;
            if (viewModel == null)
            {
                return;
            }
        }
        #endregion


        #region Composition

        #region Base IWinView members. (somewhat ghetto Composition)
        

        /// <summary>
        /// Gets the Actual Height.
        /// </summary>
        double IWinView.ActualHeight
        {
            // These IWinView members forward to the control's own properties, so code holding only
            // the interface reads and changes this control directly.
            get { return ActualHeight; }
        }

        /// <summary>
        /// Gets the Actual Width.
        /// </summary>
        double IWinView.ActualWidth
        {
            get { return ActualWidth; }
        }

        /// <summary>
        /// Gets or sets the Height.
        /// </summary>
        double IWinView.Height
        {
            get { return Height; }
            set { Height = value; }
        }

        /// <summary>
        /// Gets or sets the Horizontal Alignment.
        /// </summary>
        System.Windows.HorizontalAlignment IWinView.HorizontalAlignment
        {
            get { return HorizontalAlignment; }
            set { HorizontalAlignment = value; }
        }

        /// <summary>
        /// Gets the IsFocused value.
        /// </summary>
        bool IWinView.IsFocused
        {
            get { return IsFocused; }
        }

        /// <summary>
        /// Gets the IsVisible value.
        /// </summary>
        bool IWinView.IsVisible
        {
            get { return IsVisible; }
        }
        /// <summary>
        /// Gets or sets the Margin.
        /// </summary>
        System.Windows.Thickness IWinView.Margin
        {
            get { return Margin; }
            set { Margin = value; }
        }

        /// <summary>
        /// Gets or sets the Maximum Height.
        /// </summary>
        double IWinView.MaxHeight
        {
            get { return MaxHeight; }
            set { MaxHeight = value; }
        }

        /// <summary>
        /// Gets or sets the Maximum Width.
        /// </summary>
        double IWinView.MaxWidth
        {
            get { return MaxWidth; }
            set { MaxWidth = value; }
        }

        /// <summary>
        /// Gets or sets the Minimum Height.
        /// </summary>
        double IWinView.MinHeight
        {
            get { return MinHeight; }
            set { MinHeight = value; }
        }

        /// <summary>
        /// Gets or sets the Minimum Width.
        /// </summary>
        double IWinView.MinWidth
        {
            get { return MinWidth; }
            set { MinWidth = value; }
        }

        /// <summary>
        /// Gets or sets the Tag.
        /// </summary>
        object IWinView.Tag
        {
            get { return Tag; }
            set { Tag = value; }
        }

        /// <summary>
        /// Gets or sets the Vertical Alignment.
        /// </summary>
        System.Windows.VerticalAlignment IWinView.VerticalAlignment
        {
            get { return VerticalAlignment; }
            set { VerticalAlignment = value; }
        }

        /// <summary>
        /// Gets or sets the Visibility.
        /// </summary>
        System.Windows.Visibility IWinView.Visibility
        {
            get { return Visibility; }
            set { Visibility = value; }
        }

        /// <summary>
        /// Gets or sets the Width.
        /// </summary>
        double IWinView.Width
        {
            get { return Width; }
            set { Width = value; }
        }

        /// <summary>
        /// Gets the instantiation state which determines if the user interface has been completely loaded for operation.
        /// </summary>
        bool IWinView.IsLoaded
        {
            get { return IsLoaded; }
        }

        #endregion

        #region Base IWinView events. (somewhat ghetto Composition)

        /// <summary>
        /// Occurs when the binding value changes on this Control.
        /// </summary>
        event System.Windows.DependencyPropertyChangedEventHandler IWinView.DataContextChanged
        {
            // Handlers go straight onto the control's own events, so removing one through the
            // interface needs the same delegate instance.
            add { DataContextChanged += value; }
            remove { DataContextChanged -= value; }
        }

        /// <summary>
        /// Occurs when the IsVisible property changes.
        /// </summary>
        event System.Windows.DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
        {
            add { IsVisibleChanged += value; }
            remove { IsVisibleChanged -= value; }
        }

        /// <summary>
        /// Occurs when any mouse button is pressed when this Control has focus.
        /// </summary>
        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown
        {
            add { MouseDown += value; }
            remove { MouseDown -= value; }
        }

        /// <summary>
        /// Occurs when any mouse button is released when this Control has focus.
        /// </summary>
        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp
        {
            add { MouseUp += value; }
            remove { MouseUp -= value; }
        }

        /// <summary>
        /// Occurs when the layout and rendering of the user interface has been completed for operation.
        /// </summary>
        event System.Windows.RoutedEventHandler IWinView.Loaded
        {
            add { Loaded += value; }
            remove { Loaded -= value; }
        }

        #endregion
        #endregion
    }
}
