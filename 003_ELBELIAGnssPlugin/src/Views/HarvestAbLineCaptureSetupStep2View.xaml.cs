/*
 * Connects this WPF control to a step-2 view model, keeps a typed reference to it, and exposes the
 * control's layout properties and events through the IWinView interface. BindViewModel first
 * detaches handlers from the view model currently resolved. It then stores the new one in both the
 * field and DataContext and attaches Disposed and PropertyChanged handlers. All writes happen on
 * the control's dispatcher thread. The ViewModel property prefers the stored field and falls back
 * to DataContext.
 */
using System;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using ELBELIA.Gnss.Plugin.ViewModels;

namespace ELBELIA.Gnss.Plugin.Views
{
    /// <summary>
    /// A WPF <see cref="System.Windows.Controls.UserControl">UserControl</see> that binds to <see cref="HarvestAbLineCaptureSetupStep2ViewModel"/> via <see cref="AutoViewAttribute"/>.
    /// </summary>
    [AutoView(typeof(HarvestAbLineCaptureSetupStep2ViewModel))]
    public partial class HarvestAbLineCaptureSetupStep2View : IView<HarvestAbLineCaptureSetupStep2ViewModel>, IWinView<HarvestAbLineCaptureSetupStep2ViewModel>
    {
        //Data
        private HarvestAbLineCaptureSetupStep2ViewModel _boundViewModel;

        public HarvestAbLineCaptureSetupStep2View()
            : base()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns the bound view model if there is one. Otherwise it reads DataContext, which
        /// gives null when DataContext is unset or holds another type.
        /// </summary>
        public HarvestAbLineCaptureSetupStep2ViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();
        IViewModel IView.ViewModel => ViewModel;

        public void BindViewModel(HarvestAbLineCaptureSetupStep2ViewModel viewModel)
        {
            // Handlers are removed from the currently resolved view model before new ones are
            // added. Rebinding the same instance therefore leaves exactly one subscription of each
            // kind, not two.
            if (ViewModel is not null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }
            // DataContext is a dependency property, so it may only be set on the thread that owns
            // the control. CheckAccess chooses the direct path when the call is already on that
            // thread.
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
                // From any other thread the same steps run synchronously on the dispatcher, so
                // BindViewModel returns only after binding is complete.
                Dispatcher.Invoke(() =>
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

        /// <summary>
        /// The read is marshalled to the owning thread when needed. The as-cast turns a DataContext
        /// of another type into null instead of throwing.
        /// </summary>
        private HarvestAbLineCaptureSetupStep2ViewModel SafeCastDataContext()
        {
            if (Dispatcher.CheckAccess())
                return DataContext as HarvestAbLineCaptureSetupStep2ViewModel;
            else
                return Dispatcher.Invoke(() => { return DataContext as HarvestAbLineCaptureSetupStep2ViewModel; });
        }

        /// <summary>
        /// This is the entry point for callers holding the untyped interface. A null argument
        /// passes the cast and clears the binding; a view model of any other type throws
        /// InvalidCastException.
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel) => BindViewModel((HarvestAbLineCaptureSetupStep2ViewModel)viewModel);

        /// <summary>
        /// Only the Disposed subscription is removed here. _boundViewModel keeps its reference
        /// until the next BindViewModel call.
        /// </summary>
        private void WhenViewModelDisposed(object sender, EventArgs e)
        {
            if (sender is not HarvestAbLineCaptureSetupStep2ViewModel viewModel)
                return;

            viewModel.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is not HarvestAbLineCaptureSetupStep2ViewModel viewModel)
                return;
        }

        //Implementations of IWinView pass-through to this control
        double IWinView.ActualHeight { get => ActualHeight; }
        /// <summary>
        /// Each IWinView member forwards to the same-named member of this control, so reads and
        /// writes through the interface act on the control itself.
        /// </summary>
        double IWinView.ActualWidth { get => ActualWidth; }
        double IWinView.Height { get => Height; set => Height = value; }
        HorizontalAlignment IWinView.HorizontalAlignment { get => HorizontalAlignment; set => HorizontalAlignment = value; }
        bool IWinView.IsFocused { get => IsFocused; }
        bool IWinView.IsVisible { get => IsVisible; }
        Thickness IWinView.Margin { get => Margin; set => Margin = value; }
        double IWinView.MaxHeight { get => MaxHeight; set => MaxHeight = value; }
        double IWinView.MaxWidth { get => MaxWidth; set => MaxWidth = value; }
        double IWinView.MinHeight { get => MinHeight; set => MinHeight = value; }
        double IWinView.MinWidth { get => MinWidth; set => MinWidth = value; }
        object IWinView.Tag { get => Tag; set => Tag = value; }
        VerticalAlignment IWinView.VerticalAlignment { get => VerticalAlignment; set => VerticalAlignment = value; }
        Visibility IWinView.Visibility { get => Visibility; set => Visibility = value; }
        double IWinView.Width { get => Width; set => Width = value; }

        Boolean IWinView.IsLoaded { get => IsLoaded; }

        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged { add => DataContextChanged += value; remove => DataContextChanged -= value; }
        event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged { add => IsVisibleChanged += value; remove => IsVisibleChanged -= value; }
        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown { add => MouseDown += value; remove => MouseDown -= value; }
        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp { add => MouseUp += value; remove => MouseUp -= value; }
        event RoutedEventHandler IWinView.Loaded { add => Loaded += value; remove => Loaded -= value; }
    }
}
