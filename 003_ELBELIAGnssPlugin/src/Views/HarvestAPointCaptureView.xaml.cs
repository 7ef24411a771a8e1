using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;
using System.Windows.Markup;
using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Core;
using DorneBex.Wpf;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Gnss.Plugin.Views
{
	[AutoView(typeof(HarvestAPointCaptureViewModel))]
	public partial class HarvestAPointCaptureView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, DorneBex.Mvvm.IView<ELBELIA.Gnss.Plugin.ViewModels.HarvestAPointCaptureViewModel>, DorneBex.Mvvm.IView, DorneBex.Wpf.IWinView<ELBELIA.Gnss.Plugin.ViewModels.HarvestAPointCaptureViewModel>, DorneBex.Wpf.IWinView
	{
		private HarvestAPointCaptureViewModel _boundViewModel;

		public HarvestAPointCaptureView()
		{
			this.InitializeComponent();
		}

		#region Implementation of IView<HarvestAPointCaptureViewModel> and IWinView<HarvestAPointCaptureViewModel>

		/// <summary>
		/// Gets the type-safe bound <see cref="HarvestAPointCaptureViewModel"/> for this view.
		/// </summary>
		public HarvestAPointCaptureViewModel ViewModel
		{
			get { return _boundViewModel ?? this.SafeCastDataContext(); }
		}

		IViewModel IView.ViewModel
		{
			get { return this.ViewModel; }
		}

		/// <summary>
		/// Binds a <see cref="HarvestAPointCaptureViewModel"/> to this view.
		/// </summary>
		/// <param name="viewModel">
		/// The <see cref="HarvestAPointCaptureViewModel"/> instance to bind.
		/// </param>
		public void BindViewModel(HarvestAPointCaptureViewModel viewModel)
		{
			if (this.ViewModel != null)
			{
				this.ViewModel.Disposed -= this.WhenViewModelDisposed;
				this.ViewModel.PropertyChanged -= this.WhenViewModelPropertyChanged;
			}

			if (this.Dispatcher.CheckAccess())
			{
				_boundViewModel = viewModel;
				this.DataContext = viewModel;
				if (viewModel != null)
				{
					viewModel.Disposed += this.WhenViewModelDisposed;
					viewModel.PropertyChanged += this.WhenViewModelPropertyChanged;
				}
			}
			else
			{
				// Respect the WPF dispatcher thread!
				this.Dispatcher.Invoke(() =>
				{
					_boundViewModel = viewModel;
					this.DataContext = viewModel;
					if (viewModel != null)
					{
						viewModel.Disposed += this.WhenViewModelDisposed;
						viewModel.PropertyChanged += this.WhenViewModelPropertyChanged;
					}
				});
			}
		}

		private HarvestAPointCaptureViewModel SafeCastDataContext()
		{
			return (this.Dispatcher.CheckAccess() == true) ?
				this.DataContext as HarvestAPointCaptureViewModel :
				this.Dispatcher.Invoke(() => this.DataContext as HarvestAPointCaptureViewModel);
		}

		void IView.BindViewModel(IViewModel viewModel)
		{
			this.BindViewModel((HarvestAPointCaptureViewModel)viewModel);
		}

		private void WhenViewModelDisposed(object sender, EventArgs e)
		{
			if (!(sender is HarvestAPointCaptureViewModel viewModel))
				return;
			viewModel.Disposed -= this.WhenViewModelDisposed;
		}

		private void WhenViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
		}

		#endregion


		#region Implementation of IWinView

		/// <see cref="IWinView.ActualHeight"/>
		double IWinView.ActualHeight => this.ActualHeight;

		/// <see cref="IWinView.ActualWidth"/>
		double IWinView.ActualWidth => this.ActualWidth;

		/// <see cref="IWinView.Height"/>
		double IWinView.Height
		{
			get => this.Height;
			set => this.Height = value;
		}

		/// <see cref="IWinView.HorizontalAlignment"/>
		HorizontalAlignment IWinView.HorizontalAlignment
		{
			get => this.HorizontalAlignment;
			set => this.HorizontalAlignment = value;
		}

		/// <see cref="IWinView.IsFocused"/>
		bool IWinView.IsFocused => this.IsFocused;

		/// <see cref="IWinView.IsLoaded"/>
		bool IWinView.IsLoaded => this.IsLoaded;

		/// <see cref="IWinView.IsVisible"/>
		bool IWinView.IsVisible => this.IsVisible;

		/// <see cref="IWinView.Margin"/>
		Thickness IWinView.Margin
		{
			get => this.Margin;
			set => this.Margin = value;
		}

		/// <see cref="IWinView.MaxHeight"/>
		double IWinView.MaxHeight
		{
			get => this.MaxHeight;
			set => this.MaxHeight = value;
		}

		/// <see cref="IWinView.MaxWidth"/>
		double IWinView.MaxWidth
		{
			get => this.MaxWidth;
			set => this.MaxWidth = value;
		}

		/// <see cref="IWinView.MinHeight"/>
		double IWinView.MinHeight
		{
			get => this.MinHeight;
			set => this.MinHeight = value;
		}

		/// <see cref="IWinView.MinWidth"/>
		double IWinView.MinWidth
		{
			get => this.MinWidth;
			set => this.MinWidth = value;
		}

		/// <see cref="IWinView.Tag"/>
		object IWinView.Tag
		{
			get => this.Tag;
			set => this.Tag = value;
		}

		/// <see cref="IWinView.VerticalAlignment"/>
		VerticalAlignment IWinView.VerticalAlignment
		{
			get => this.VerticalAlignment;
			set => this.VerticalAlignment = value;
		}

		/// <see cref="IWinView.Visibility"/>
		Visibility IWinView.Visibility
		{
			get => this.Visibility;
			set => this.Visibility = value;
		}

		/// <see cref="IWinView.Width"/>
		double IWinView.Width
		{
			get => this.Width;
			set => this.Width = value;
		}

		/// <see cref="IWinView.DataContextChanged"/>
		event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
		{
			add => this.DataContextChanged += value;
			remove => this.DataContextChanged -= value;
		}

		/// <see cref="IWinView.IsVisibleChanged"/>
		event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
		{
			add => this.IsVisibleChanged += value;
			remove => this.IsVisibleChanged -= value;
		}

		/// <see cref="IWinView.MouseDown"/>
		event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown
		{
			add => this.MouseDown += value;
			remove => this.MouseDown -= value;
		}

		/// <see cref="IWinView.MouseUp"/>
		event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp
		{
			add => this.MouseUp += value;
			remove => this.MouseUp -= value;
		}

		/// <see cref="IWinView.Loaded"/>
		event RoutedEventHandler IWinView.Loaded
		{
			add => this.Loaded += value;
			remove => this.Loaded -= value;
		}

		#endregion
	}
}
