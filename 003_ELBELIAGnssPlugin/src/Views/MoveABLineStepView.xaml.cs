using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ELBELIA.Gnss.Plugin.Views
{
    /// <summary>
    /// Interaction logic for MoveABLineStepView.xaml
    /// </summary>
    [AutoView(typeof(MoveABLineStep))]
    public partial class MoveABLineStepView : UserControl, IView<MoveABLineStep>, IWinView<MoveABLineStep>
    {
        /// <summary>
        /// Takes precedence over DataContext when set, so ViewModel reflects the last explicit bind
        /// even if DataContext is later replaced.
        /// </summary>
        private MoveABLineStep _boundViewModel;

        public MoveABLineStepView()
        {
            InitializeComponent();
        }

        #region IView Implementation

        /// <summary>
        ///     Gets a strongly-typed instance of the view model currently
        ///     assigned to this view.
        /// </summary>
        public MoveABLineStep ViewModel => _boundViewModel ?? SafeCastDataContext();

        /// <summary>
        ///     Gets an instance of the strongly-typed view model that
        ///     is assigned to this view.
        /// </summary>
        IViewModel IView.ViewModel => ViewModel;

        /// <summary>
        ///     Binds a specific instance of a view model to this view.
        /// </summary>
        /// <param name="viewModel">The view model to bind.</param>
        public void BindViewModel(MoveABLineStep viewModel)
        {
            // unsubscribe from view model events
            if (ViewModel != null)
            {
                // Handlers are removed from the current view model before the new one is attached,
                // so rebinding never leaves the view subscribed to two view models.
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // bind the data to this view's data context
            if (Dispatcher.CheckAccess())
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;

                // Binding null clears the view model and attaches no handlers.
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
        ///     Safely casts the <code>DataContext</code> property of this view to
        ///     the strongly-typed view model associated with this view.
        /// </summary>
        /// <returns>A instance of a strongly-typed view model or null.</returns>
        private MoveABLineStep SafeCastDataContext()
        {
            // Reading DataContext off the UI thread would throw, so the read is marshalled and
            // waits for the UI thread.
            if (Dispatcher.CheckAccess())
            {
                return DataContext as MoveABLineStep;
            }

            return Dispatcher.Invoke(() => DataContext as MoveABLineStep);
        }

        /// <summary>
        ///     Binds a specific instance of a view model to this view.
        /// </summary>
        /// <param name="viewModel">The view model to bind.</param>
        void IView.BindViewModel(IViewModel viewModel)
        {
            // A view model of any other type makes this cast throw InvalidCastException; null
            // passes through and unbinds.
            BindViewModel((MoveABLineStep) viewModel);
        }

        /// <summary>
        ///     When the view model is disposed, unsubscribe this view from
        ///     all events in the view model.
        /// </summary>
        private void WhenViewModelDisposed(object sender, System.EventArgs e)
        {
            // Only the Disposed handler is detached here; PropertyChanged stays subscribed until
            // the next BindViewModel call.
            var viewModel = sender as MoveABLineStep;
            if (viewModel == null)
            {
                return;
            }

            viewModel.Disposed -= WhenViewModelDisposed;
        }

        /// <summary>
        ///     Responds to property changes in the view model.
        /// </summary>
        private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var viewModel = sender as MoveABLineStep;
            if (viewModel == null)
            {
                return;
            }

            switch (e.PropertyName)
            {
                default:
                    break;
            }
        }

        #endregion

        #region IWinView Implementation

        /// <summary>
        /// The IWinView members below forward straight to the FrameworkElement members of the same
        /// name, so the interface exposes layout and events without a separate implementation.
        /// </summary>
        double IWinView.ActualHeight => base.ActualHeight;

        double IWinView.ActualWidth => base.ActualWidth;

        double IWinView.Height
        {
            get => base.Height;
            set => base.Height = value;
        }

        HorizontalAlignment IWinView.HorizontalAlignment
        {
            get => base.HorizontalAlignment;
            set => base.HorizontalAlignment = value;
        }

        bool IWinView.IsFocused => base.IsFocused;

        bool IWinView.IsVisible => base.IsVisible;

        Thickness IWinView.Margin
        {
            get => base.Margin;
            set => base.Margin = value;
        }

        double IWinView.MaxHeight
        {
            get => base.MaxHeight;
            set => base.MaxHeight = value;
        }

        double IWinView.MaxWidth
        {
            get => base.MaxWidth;
            set => base.MaxWidth = value;
        }

        double IWinView.MinHeight
        {
            get => base.MinHeight;
            set => base.MinHeight = value;
        }

        double IWinView.MinWidth
        {
            get => base.MinWidth;
            set => base.MinWidth = value;
        }

        object IWinView.Tag
        {
            get => base.Tag;
            set => base.Tag = value;
        }

        VerticalAlignment IWinView.VerticalAlignment
        {
            get => base.VerticalAlignment;
            set => base.VerticalAlignment = value;
        }

        Visibility IWinView.Visibility
        {
            get => base.Visibility;
            set => base.Visibility = value;
        }

        double IWinView.Width
        {
            get => base.Width;
            set => base.Width = value;
        }

        bool IWinView.IsLoaded => base.IsLoaded;

        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
        {
            add => base.DataContextChanged += value;
            remove => base.DataContextChanged -= value;
        }

        event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
        {
            add => base.IsVisibleChanged += value;
            remove => base.IsVisibleChanged -= value;
        }

        event MouseButtonEventHandler IWinView.MouseDown
        {
            add => base.MouseDown += value;
            remove => base.MouseDown -= value;
        }

        event MouseButtonEventHandler IWinView.MouseUp
        {
            add => base.MouseUp += value;
            remove => base.MouseUp -= value;
        }

        event RoutedEventHandler IWinView.Loaded
        {
            add => base.Loaded += value;
            remove => base.Loaded -= value;
        }

        #endregion
    }
}
