/*
 * A WPF user control that shows an actuator controls view model and exposes itself through the
 * IView and IWinView interfaces. BindViewModel puts the view model into DataContext on the
 * dispatcher thread, after first detaching its event handlers from the previous view model. The
 * ViewModel getter prefers the instance passed to BindViewModel and otherwise casts whatever
 * DataContext holds. The IWinView members have no logic of their own; each one forwards to the
 * control's matching property or event.
 */
using DorneBex.Core;
using DorneBex.CodeGen;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using System;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Input;
using DorneBex.Mvvm.ViewModel;
using System.Windows;
using System.Windows.Input;
using ELBELIA.Devices.Plugin.H2.Generic.Views;
using ELBELIA.Devices.Plugin.H2.Generic.ViewModels;

namespace ELBELIA.Devices.Plugin.H2.Generic.Views
{
    [AutoView(typeof(ActuatorControlsViewModel))]
    public partial class ActuatorControlsView : UserControl, IView<ActuatorControlsViewModel>, IWinView<ActuatorControlsViewModel>
	{
		public ActuatorControlsView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Set only by BindViewModel; while it is null, ViewModel falls back to DataContext.
		/// </summary>
		private ActuatorControlsViewModel _boundViewModel;

		public ActuatorControlsViewModel ViewModel
		{
			// Returns null when neither source holds an ActuatorControlsViewModel, for example
			// when DataContext holds some other object.
			get { return _boundViewModel ?? SafeCastDataContext(); }
		}

        IViewModel IView.ViewModel
		{
			get { return this.ViewModel; }
		}

		public void BindViewModel(ActuatorControlsViewModel viewModel)
		{
			// Detaching first means that rebinding the same instance leaves it with one
			// subscription per event instead of two.
			if (this.ViewModel != null)
			{
				this.ViewModel.Disposed -= this.WhenViewModelDisposed;
				this.ViewModel.PropertyChanged -= this.WhenViewModelPropertyChanged;
			}

			// DataContext belongs to the UI thread, so off that thread the assignment and the
			// subscriptions are marshaled through Dispatcher.Invoke, which blocks until they have
			// run.
			if (this.Dispatcher.CheckAccess())
			{
				_boundViewModel = viewModel;
				this.DataContext = viewModel;
				// A null argument clears DataContext and subscribes to nothing.
				if (viewModel != null)
				{
					viewModel.Disposed += this.WhenViewModelDisposed;
					viewModel.PropertyChanged += this.WhenViewModelPropertyChanged;
				}
			}
			else
			{
				this.Dispatcher.Invoke(new Action(() =>
				{
					_boundViewModel = viewModel;
					this.DataContext = viewModel;
					if (viewModel != null)
					{
						viewModel.Disposed += this.WhenViewModelDisposed;
						viewModel.PropertyChanged += this.WhenViewModelPropertyChanged;
					}
				}));
			}
		}

		private ActuatorControlsViewModel SafeCastDataContext()
		{
			if (this.Dispatcher.CheckAccess())
			{
				return this.DataContext as ActuatorControlsViewModel;
			}
			else
			{
				// Reading DataContext also needs the UI thread, and Invoke returns the cast result
				// to the calling thread.
				return this.Dispatcher.Invoke(() => this.DataContext as ActuatorControlsViewModel);
			}
		}

        void IView.BindViewModel(IViewModel viewModel)
        {
	        // A view model of any other type throws InvalidCastException here, while null passes
	        // the cast and unbinds the view.
	        BindViewModel((ActuatorControlsViewModel)viewModel);
        }

		private void WhenViewModelDisposed(object sender, EventArgs e)
		{
			if (sender is not ActuatorControlsViewModel viewModel)
				return;
			// Only the Disposed subscription is removed; _boundViewModel and DataContext still
			// reference the disposed instance.
			viewModel.Disposed -= this.WhenViewModelDisposed;
		}

		private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (sender is not ActuatorControlsViewModel viewModel)
				return;
		}

		/// <summary>
		/// Reads and writes through the interface reach the same FrameworkElement values that
		/// layout uses.
		/// </summary>
		double IWinView.ActualHeight
		{
			get { return this.ActualHeight; }
		}

		double IWinView.ActualWidth
		{
			get { return this.ActualWidth; }
		}

		double IWinView.Height
		{
			get { return this.Height; }
			set { this.Height = value; }
		}

		HorizontalAlignment IWinView.HorizontalAlignment
		{
			get { return this.HorizontalAlignment; }
			set { this.HorizontalAlignment = value; }
		}

		bool IWinView.IsFocused
		{
			get { return this.IsFocused; }
		}

		bool IWinView.IsVisible
		{
			get { return this.IsVisible; }
		}

		Thickness IWinView.Margin
		{
			get { return this.Margin; }
			set { this.Margin = value; }
		}

		double IWinView.MaxHeight
		{
			get { return this.MaxHeight; }
			set { this.MaxHeight = value; }
		}

		double IWinView.MaxWidth
		{
			get { return this.MaxWidth; }
			set { this.MaxWidth = value; }
		}

		double IWinView.MinHeight
		{
			get { return this.MinHeight; }
			set { this.MinHeight = value; }
		}

		double IWinView.MinWidth
		{
			get { return this.MinWidth; }
			set { this.MinWidth = value; }
		}

		object IWinView.Tag
		{
			get { return this.Tag; }
			set { this.Tag = value; }
		}

		VerticalAlignment IWinView.VerticalAlignment
		{
			get { return this.VerticalAlignment; }
			set { this.VerticalAlignment = value; }
		}

		Visibility IWinView.Visibility
		{
			get { return this.Visibility; }
			set { this.Visibility = value; }
		}

		double IWinView.Width
		{
			get { return this.Width; }
			set { this.Width = value; }
		}

		bool IWinView.IsLoaded
		{
			get { return this.IsLoaded; }
		}

		/// <summary>
		/// Handlers added through the interface attach to the control's own events, so removing one
		/// needs the same delegate instance.
		/// </summary>
		event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
		{
			add { this.DataContextChanged += value; }
			remove { this.DataContextChanged -= value; }
		}

		event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
		{
			add { this.IsVisibleChanged += value; }
			remove { this.IsVisibleChanged -= value; }
		}

		event MouseButtonEventHandler IWinView.MouseDown
		{
			add { this.MouseDown += value; }
			remove { this.MouseDown -= value; }
		}

		event MouseButtonEventHandler IWinView.MouseUp
		{
			add { this.MouseUp += value; }
			remove { this.MouseUp -= value; }
		}

		event RoutedEventHandler IWinView.Loaded
		{
			add { this.Loaded += value; }
			remove { this.Loaded -= value; }
		}
	}
}
