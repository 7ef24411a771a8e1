#pragma warning disable 1591

namespace ELBELIA.Devices.Plugin.H2.Generic.Views {
    using DorneBex.Core;
    using DorneBex.Mvvm;
    using DorneBex.Mvvm.ViewModel;
    using DorneBex.Wpf;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using ELBELIA.Devices.Plugin.H2.Generic.ViewModels;
    
    
    /// <summary>
    /// DebugStreamingDiagnosticView
    /// </summary>
    [AutoView(typeof(DebugStreamingDiagnosticViewModel))]
    public partial class DebugStreamingDiagnosticView : System.Windows.Controls.UserControl, IView<DebugStreamingDiagnosticViewModel>, IWinView<DebugStreamingDiagnosticViewModel> {
        
        private DebugStreamingDiagnosticViewModel _boundViewModel = null;
        
        public DebugStreamingDiagnosticView() {
            this.InitializeComponent();
        }
        
        /// <summary>
        /// Keep the caret and scroll position at the end of the text.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e) {
            var textBox = (TextBox)sender;
            if (textBox.IsKeyboardFocusWithin) {
                textBox.Focus();
            }
            textBox.CaretIndex = textBox.Text.Length;
            textBox.ScrollToEnd();
        }
        
        /// <summary>
        /// Return the ViewModel bound to this View
        /// </summary>
        public DebugStreamingDiagnosticViewModel ViewModel {
            get {
                return _boundViewModel ?? SafeCastDataContext();
            }
        }

        /// <summary>
        /// Return the ViewModel bound to this View
        /// </summary>
        IViewModel IView.ViewModel {
            get {
                return ViewModel;
            }
        }

        /// <summary>
        /// Set the viewmodel for this view. bind them
        /// </summary>
        public void BindViewModel(DebugStreamingDiagnosticViewModel viewModel) {
            // if previously connected, disconnect things that are bound
            if (ViewModel != null) {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }
            
            // if on the correct thread
            if (Dispatcher.CheckAccess()) {
                // bind the value
                _boundViewModel = viewModel;
            
                // bind data context so WPF framework controls can use data-binding
                DataContext = viewModel;
            
                // listen for disposing
                if (viewModel != null) {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            } else {
                // wrap in dispatcher call
                Dispatcher.Invoke(() => {
                    _boundViewModel = viewModel;
                    DataContext = viewModel;
                    if (viewModel != null) {
                        viewModel.Disposed += WhenViewModelDisposed;
                        viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                    }
                });
            }
        }


        /// <summary>
        /// Cast the dynamic context as the appropriate ViewModel
        /// </summary>
        private DebugStreamingDiagnosticViewModel SafeCastDataContext() {
            // if we're on the explicitly correct thread
            if (Dispatcher.CheckAccess()) {
                // unwrap the datacontext on this thread
                return DataContext as DebugStreamingDiagnosticViewModel;
            } else {
                // otherwise invoke to a dispatcher
                return Dispatcher.Invoke(() => {
                    return DataContext as DebugStreamingDiagnosticViewModel;
                });
            }
        }

        /// <summary>
        /// [From Interface] Set the viewmodel for this view. bind them
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel) {
            BindViewModel((DebugStreamingDiagnosticViewModel)viewModel);
        }

        /// <summary>
        /// ViewModel was disposed externally
        /// </summary>
        private void WhenViewModelDisposed(object sender, EventArgs e) {
            if (sender is not DebugStreamingDiagnosticViewModel viewModel) {
                return;
            }
            viewModel.Disposed -= WhenViewModelDisposed;
        }

        /// <summary>
        /// ViewModel has raised a property changed event.
        /// </summary>
        private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (sender is not DebugStreamingDiagnosticViewModel viewModel) {
                return;
            }
        }

        double IWinView.ActualHeight {
            get {
                return this.ActualHeight;
            }
        }

        double IWinView.ActualWidth {
            get {
                return this.ActualWidth;
            }
        }

        double IWinView.Height {
            get {
                return this.Height;
            }
            set {
                this.Height = value;
            }
        }

        HorizontalAlignment IWinView.HorizontalAlignment {
            get {
                return this.HorizontalAlignment;
            }
            set {
                this.HorizontalAlignment = value;
            }
        }

        bool IWinView.IsFocused {
            get {
                return this.IsFocused;
            }
        }

        bool IWinView.IsVisible {
            get {
                return this.IsVisible;
            }
        }

        Thickness IWinView.Margin {
            get {
                return this.Margin;
            }
            set {
                this.Margin = value;
            }
        }

        double IWinView.MaxHeight {
            get {
                return this.MaxHeight;
            }
            set {
                this.MaxHeight = value;
            }
        }

        double IWinView.MaxWidth {
            get {
                return this.MaxWidth;
            }
            set {
                this.MaxWidth = value;
            }
        }

        double IWinView.MinHeight {
            get {
                return this.MinHeight;
            }
            set {
                this.MinHeight = value;
            }
        }

        double IWinView.MinWidth {
            get {
                return this.MinWidth;
            }
            set {
                this.MinWidth = value;
            }
        }

        object IWinView.Tag {
            get {
                return this.Tag;
            }
            set {
                this.Tag = value;
            }
        }

        VerticalAlignment IWinView.VerticalAlignment {
            get {
                return this.VerticalAlignment;
            }
            set {
                this.VerticalAlignment = value;
            }
        }

        Visibility IWinView.Visibility {
            get {
                return this.Visibility;
            }
            set {
                this.Visibility = value;
            }
        }

        double IWinView.Width {
            get {
                return this.Width;
            }
            set {
                this.Width = value;
            }
        }

        bool IWinView.IsLoaded {
            get {
                return this.IsLoaded;
            }
        }

        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged {
            add {
                this.DataContextChanged += value;
            }
            remove {
                this.DataContextChanged -= value;
            }
        }

        event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged {
            add {
                this.IsVisibleChanged += value;
            }
            remove {
                this.IsVisibleChanged -= value;
            }
        }

        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown {
            add {
                this.MouseDown += value;
            }
            remove {
                this.MouseDown -= value;
            }
        }

        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp {
            add {
                this.MouseUp += value;
            }
            remove {
                this.MouseUp -= value;
            }
        }

        event RoutedEventHandler IWinView.Loaded {
            add {
                this.Loaded += value;
            }
            remove {
                this.Loaded -= value;
            }
        }
    }
}

#pragma warning restore 1591
