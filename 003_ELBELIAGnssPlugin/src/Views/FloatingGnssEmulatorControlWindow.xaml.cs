using ELBELIA.Alta.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using ELBELIA.Alta.Views;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELBELIA.Gnss.Plugin.Views
{
	/// <summary>
	/// Interaction logic for FloatingGnssEmulatorControlWindow.xaml.
	/// </summary>
	[AutoView(typeof(GnssEmulatorControlViewModel))]
	public partial class FloatingGnssEmulatorControlWindow : MirusToolWindow, IView<GnssEmulatorControlViewModel>, IWinView<GnssEmulatorControlViewModel>
	{
		/// <summary>
		/// Constructs an instance of <see cref="FloatingGnssEmulatorControlWindow"/>.
		/// </summary>
		public FloatingGnssEmulatorControlWindow()
		{
			InitializeComponent();

			Closing += FloatingGnssEmulatorControlWindow_Closing;
			Loaded += OnWindowLoaded;
		}

		private const int GWL_EXSTYLE = -20;
		private const int WS_EX_NOACTIVATE = 0x08000000;

		[DllImport("user32", SetLastError = true)]
		[Localizable(false)]
		private static extern int GetWindowLong(IntPtr hwnd, int nIndex);

		[DllImport("user32", SetLastError = true)]
		[Localizable(false)]
		private static extern int SetWindowLong(IntPtr hwnd, int nIndex, int dwNewValue);

		/// <summary>
		/// Sets the delegate to be called for key handling.
		/// </summary>
		/// <param name="keyHandler">Delegate for key handling.</param>
		public void SetKeyHandler(Action<KeyPressArgs, ModifierKeys> keyHandler) => _keyHandler = keyHandler;

		/// <summary>
		/// Cancelling and hiding keeps this instance alive, so it can be shown again with its
		/// bindings intact.
		/// </summary>
		private void FloatingGnssEmulatorControlWindow_Closing(object sender, CancelEventArgs e)
		{
			// don't close window if user wants to close
			e.Cancel = true;
			// just close the window by hiding it
			Hide();
		}

		private void FloatingGnssEmulatorControlWindow_OnKeyDown(object sender, KeyEventArgs e)
		{
			// Preview fires before child controls can handle the key. Modifiers are read when the
			// key is pressed. With no handler set, keys are ignored.
			_keyHandler?.Invoke(new KeyPressArgs(e), Keyboard.Modifiers);
		}

		private void MinimizeWindowExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			SystemCommands.MinimizeWindow(this);
		}

		private void OnWindowLoaded(object sender, RoutedEventArgs e)
		{
			// turn off focus
			var windowHelper = new WindowInteropHelper(this);
			// Runs on Loaded because the window handle exists by then. Adding WS_EX_NOACTIVATE to
			// the extended style keeps clicks on this window from activating it, so the main
			// application keeps focus.
			var exStyle = GetWindowLong(windowHelper.Handle, GWL_EXSTYLE);
			exStyle |= WS_EX_NOACTIVATE;
			SetWindowLong(windowHelper.Handle, GWL_EXSTYLE, exStyle);
		}

		private Action<KeyPressArgs, ModifierKeys> _keyHandler;
		private GnssEmulatorControlViewModel _boundViewModel;

		/// <summary>Gets the bound <see cref="GnssEmulatorControlViewModel"/>, if any.</summary>
		public GnssEmulatorControlViewModel ViewModel
			=> _boundViewModel ?? SafeCastDataContext();

		/// <summary>The bound view model.</summary>
		IViewModel IView.ViewModel => ViewModel;

		/// <summary>
		/// Binds the specified <paramref name="viewModel"/>.
		/// </summary>
		/// <param name="viewModel">The view model to bind to.</param>
		public void BindViewModel(GnssEmulatorControlViewModel viewModel)
		{
			// Unsubscribes from the previous view model first, so no old handlers stay attached.
			// This can also be one taken only from DataContext.
			if (ViewModel != null)
			{
				ViewModel.Disposed -= WhenViewModelDisposed;
				ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
			}

			// DataContext is a dependency property and must be set on the UI thread. Invoke blocks
			// until the binding is done. A null viewModel clears the binding.
			if (Dispatcher.CheckAccess())
			{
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
				Dispatcher.Invoke(
					() =>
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
		/// Reading DataContext also needs the UI thread. Returns null when it is not a
		/// GnssEmulatorControlViewModel.
		/// </summary>
		private GnssEmulatorControlViewModel SafeCastDataContext()
		{
			if (Dispatcher.CheckAccess())
				return DataContext as GnssEmulatorControlViewModel;

			return
				Dispatcher.Invoke(
					() => DataContext as GnssEmulatorControlViewModel);
		}

		/// <summary>
		/// Binds the specified <paramref name="viewModel"/>.
		/// </summary>
		/// <param name="viewModel">The view model to bind to.</param>
		void IView.BindViewModel(IViewModel viewModel) => BindViewModel((GnssEmulatorControlViewModel)viewModel);

		private void WhenViewModelDisposed(object sender, EventArgs e)
		{
			var localViewModel = sender as GnssEmulatorControlViewModel;
			if (localViewModel == null) return;

			// Only the Disposed handler is removed here.
			localViewModel.Disposed -= WhenViewModelDisposed;
		}

		private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var localViewModel = sender as GnssEmulatorControlViewModel;
			if (localViewModel == null) return;
		}
	}
}
