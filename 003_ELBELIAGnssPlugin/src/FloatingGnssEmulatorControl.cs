/*
 * Keeps one floating GNSS emulator window, created lazily on first use and then reused, and shows
 * or hides it through the async dispatcher. The constructor fetches the view model and gives it
 * the reset callback. GetWindow builds the window once, using that view model and a message
 * carrying the emulator, attaches the key handler and caches the result. Show builds the window if
 * needed, while Hide does nothing until a window exists.
 */
using System;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Gnss.Plugin.Views;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using GARRINIX.Devices;

namespace ELBELIA.Gnss.Plugin;

public class FloatingGnssEmulatorControl
{
	private readonly IAsyncDispatcher _dispatcher;
	private readonly NmeaEmulator _emulator;
	private readonly Action<KeyPressArgs, System.Windows.Input.ModifierKeys> _floatingWindowKeyHandlerAction;
	private readonly GnssEmulatorControlViewModel _viewModel;
	private readonly IViewFactory _viewFactory;
	private readonly IViewModelLocator _viewModelLocator;
	/// <summary>
	/// Stays null until the first Show; GetWindow stores the built window here so later calls reuse
	/// it.
	/// </summary>
	private FloatingGnssEmulatorControlWindow _window = null;

	public FloatingGnssEmulatorControl(
		NmeaEmulator emulator,
		Func<NmeaEmulator, Task> resetAction,
		Action<KeyPressArgs, System.Windows.Input.ModifierKeys> floatingWindowKeyHandler,
		IAsyncDispatcher dispatcher,
		IViewFactory viewFactory,
		IViewModelLocator viewModelLocator
		)
	{
		_emulator = emulator;
		_floatingWindowKeyHandlerAction = floatingWindowKeyHandler;
		_dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
		_viewFactory = viewFactory;
		_viewModelLocator = viewModelLocator;

		// Fetched once, so the single window built later is bound to this same view model and
		// reset callback.
		_viewModel = viewModelLocator.GetViewModel<GnssEmulatorControlViewModel>();
		_viewModel.ResetAction = resetAction;

	}

	private async Task<FloatingGnssEmulatorControlWindow> GetWindow()
	{
		if (_window is not null)
		{
			return _window;
		}

		var viewBuilder = new WinViewBuilder(_viewFactory, _viewModelLocator);
		(var view, var windowLoaded) = await viewBuilder.InitializeViewWithLifecycle(
			_viewFactory.CreateView<FloatingGnssEmulatorControlWindow>(),
			_viewModel,
			new GnssEmulatorControlMessage(_emulator));
		_window = (FloatingGnssEmulatorControlWindow)view;
		_window.SetKeyHandler(_floatingWindowKeyHandlerAction);
		// The load task runs without being awaited, so GetWindow returns the window before loading
		// has finished.
		windowLoaded.SafeFireAndForget();
		return _window;
	}

	public async Task Hide()
	{
		// Returning early means hiding never forces a window to be built.
		if (_window is null) return;
		var window = await GetWindow();
		// The hide is queued through the dispatcher and not awaited, so this task can complete
		// before the window is hidden.
		_dispatcher.BeginInvoke(() =>
		{
			window.Hide();
		});
	}


	/// <summary>
	/// Shows the emulator window without reinitializing the NMEA emulator connection.
	/// </summary>
	public async Task Show()
	{
		var window = await GetWindow();
		// Queued through the dispatcher and not awaited, like Hide.
		_dispatcher.BeginInvoke(() =>
		{
			window.Show();
			window.BringIntoView();
		});
	}

}
