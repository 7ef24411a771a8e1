/*
 * Shows an NMEA console whose text box is handed to the view model, and keeps the view model's
 * IsVisible flag in step with the control. Loading, unloading and visibility changes each push the
 * current state to the view model taken from DataContext. Setting DataContext, directly or through
 * BindViewModel, re-runs WhenDataContextChanges and gives the new view model the text box. The
 * FixedHeight flag and the Loaded event both call UpdateHeight, which stops the console from
 * growing once it has been laid out. The text box contents can be exported as an RTF string.
 */
using ELBELIA.Gnss.Plugin.ViewModels;
using ELBELIA.Gnss.Plugin.Views;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace ELBELIA.Gnss.Plugin.Views
{
    /// <summary>
    /// Interaction logic for NmeaConsoleView.xaml
    /// </summary>
    [AutoView(typeof(NmeaConsoleViewModel))]
    public partial class NmeaConsoleView : UserControl, IView<NmeaConsoleViewModel>, IWinView<NmeaConsoleViewModel>
    {
        /// <summary>
        /// Set only by BindViewModel. The ViewModel getter falls back to the DataContext when this
        /// field is null.
        /// </summary>
        private NmeaConsoleViewModel _boundViewModel;

        public NmeaConsoleView()
        {
            // Subscribed before InitializeComponent so that a DataContext applied while the XAML
            // loads is still handed to WhenDataContextChanges.
            DataContextChanged += WhenDataContextChanges;

            InitializeComponent();
            ConsoleTextBox.IsReadOnly = true;
            // Loaded, IsVisibleChanged and Unloaded together keep the view model's IsVisible flag
            // current for the whole lifetime of the control.
            Loaded += OnLoad;
            IsVisibleChanged += OnVisibilityChanged;
            Unloaded += OnUnload;
        }

        #region FixedHeight Property

        /// <summary>
        /// Whether the console keeps its height once laid out.
        /// </summary>
        public static readonly DependencyProperty FixedHeightProperty = DependencyProperty.Register(
            nameof(FixedHeight), typeof(bool), typeof(NmeaConsoleView), new PropertyMetadata(false, (d, _) =>
            {
                (d as NmeaConsoleView)?.UpdateHeight();
            }));

        /// <summary>
        /// Setting this before the control is laid out has no effect until OnLoad runs, because
        /// UpdateHeight returns early while ActualHeight is zero.
        /// </summary>
        public bool FixedHeight
        {
            get => (bool) GetValue(FixedHeightProperty);
            set => SetValue(FixedHeightProperty, value);
        }

        #endregion

        #region IView Implementation

        /// <summary>
        ///     Gets a strongly-typed instance of the view model currently
        ///     assigned to this view.
        /// </summary>
        public NmeaConsoleViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

        /// <summary>
        ///     Gets an instance of the strongly-typed view model that
        ///     is assigned to this view.
        /// </summary>
        IViewModel IView.ViewModel => ViewModel;

        /// <summary>
        ///     Binds a specific instance of a view model to this view.
        /// </summary>
        /// <param name="viewModel">The view model to bind.</param>
        public void BindViewModel(NmeaConsoleViewModel viewModel)
        {
            // unsubscribe from view model events
            if (ViewModel != null)
            {
                // The handlers are removed from whichever view model the getter finds, the bound
                // one or the DataContext cast, before a new one is attached.
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // bind the data to this view's data context
            if (Dispatcher.CheckAccess())
            {
                // DataContext is a dependency property and must be set on the UI thread. Otherwise
                // the same steps run through a synchronous Dispatcher.Invoke, so the binding is
                // complete when the method returns.
                _boundViewModel = viewModel;
                // Because this changes the DataContext, it also triggers WhenDataContextChanges,
                // which sets _viewModel and hands it the console text box.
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
        private NmeaConsoleViewModel SafeCastDataContext()
        {
            // Reading DataContext off the UI thread would throw, so the read is marshalled with
            // Invoke and the caller blocks until it returns.
            if (Dispatcher.CheckAccess())
            {
                return DataContext as NmeaConsoleViewModel;
            }

            return Dispatcher.Invoke(() => DataContext as NmeaConsoleViewModel);
        }

        /// <summary>
        ///     Binds a specific instance of a view model to this view.
        /// </summary>
        /// <param name="viewModel">The view model to bind.</param>
        void IView.BindViewModel(IViewModel viewModel)
        {
            // A view model of another type throws InvalidCastException here, while null passes
            // through and clears the binding.
            BindViewModel((NmeaConsoleViewModel) viewModel);
        }

        /// <summary>
        ///     When the view model is disposed, unsubscribe this view from
        ///     all events in the view model.
        /// </summary>
        private void WhenViewModelDisposed(object sender, System.EventArgs e)
        {
            var viewModel = sender as NmeaConsoleViewModel;
            if (viewModel == null)
            {
                return;
            }

            // Only the Disposed handler is removed here. The PropertyChanged subscription stays
            // until BindViewModel is called again.
            viewModel.Disposed -= WhenViewModelDisposed;
        }

        /// <summary>
        ///     Responds to property changes in the view model.
        /// </summary>
        private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var viewModel = sender as NmeaConsoleViewModel;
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
        /// Each IWinView member below forwards to the matching UserControl member, so callers
        /// holding the interface read and change the real control.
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

        /// <summary>
        /// Tracks the DataContext and is set in WhenDataContextChanges. The load, visibility, key
        /// and save handlers all use this field and not ViewModel.
        /// </summary>
        private NmeaConsoleViewModel _viewModel;

        public string GetRichText()
        {
            string text;
            using (var stream = new MemoryStream()) {
                // The range spans the whole document, so the export holds every block in the
                // console.
                var range = new TextRange(ConsoleTextBox.Document.ContentStart, ConsoleTextBox.Document.ContentEnd);
                range.Save(stream, DataFormats.Rtf);
                // Save leaves the stream positioned at its end. Without rewinding, ReadToEnd would
                // return an empty string.
                stream.Seek(0, SeekOrigin.Begin);
                using (var textRead = new StreamReader(stream))
                    text = textRead.ReadToEnd();
            }

            return text;
        }

        private void OnComboBoxKeyUp(object sender, KeyEventArgs e)
        {
            // Pressing Enter runs SendCommand with a null parameter. Marking the event handled
            // stops it from travelling further up the tree.
            if (e.Key == Key.Enter && _viewModel != null) {
                _viewModel.SendCommand.Execute(null);
                e.Handled = true;
            }
        }

        private void OnLoad(object sender, RoutedEventArgs e)
        {
            // Layout has normally finished by Loaded, so this is the first point at which a
            // FixedHeight set earlier can take effect.
            UpdateHeight();
            if (_viewModel != null)
            {
                _viewModel.IsVisible = IsVisible;
            }
        }

        private void OnUnload(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                // Once the control has been removed from the tree, the view model is told it is
                // hidden, whatever IsVisible last reported.
                _viewModel.IsVisible = false;
            }
        }

        private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.IsVisible = IsVisible;
            }
        }

        private void UpdateHeight()
        {
            // Nothing happens when FixedHeight is false or the control has no measured height yet.
            if (!FixedHeight || ActualHeight <= 0) return;
            // Inside a ScrollViewer, the vertical scroll bar is disabled so that the viewer stops
            // offering unbounded height. Otherwise the current size is pinned, e.g. ActualHeight
            // 240 makes Height 240.
            var scroller = VisualChildHelper.FindParentScrollViewer(this);
            if (scroller != null)
            {
                scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
            else
            {
                Height = ActualHeight;
            }
            Border.BorderThickness = new Thickness(2, 0, 2, 6);
        }

        private void WhenDataContextChanges(object sender, DependencyPropertyChangedEventArgs e)
        {
            _viewModel = DataContext as NmeaConsoleViewModel;
            // Each new view model gets the same ConsoleTextBox. A DataContext of another type
            // leaves _viewModel null, and later handlers skip their work.
            _viewModel?.LoadTextBox(ConsoleTextBox);
        }

        private void WhenSaveButtonClicked(object sender, RoutedEventArgs e)
        {
            if (ConsoleTextBox.Document.Blocks.Count <= 0 || _viewModel == null) return;
            var text = GetRichText();
            if (string.IsNullOrWhiteSpace(text)) return;
        }
    }
}
