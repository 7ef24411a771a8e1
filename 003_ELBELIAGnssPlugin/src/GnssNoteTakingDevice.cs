using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using AsyncAwaitBestPractices;

using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.ViewModels.SpatialField;

using DorneBex.Core;
using SELVEREN.Common.Core.IO;
using DorneBex.Core.Timers;
using GARRINIX;
using GARRINIX.Devices;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using SELVEREN.Common;

namespace ELBELIA.Gnss.Plugin
{
	/// <summary>
	/// Allows for notetaking over GNSS data. This is the plugin that direct connects to the GNSS data
	/// in the Alta and does not require an external plugin.
	/// </summary>
	public class GnssNoteTakingDevice : Device, IGnssPlugin, IKeyHandler
	{
		public const string PluginName = "GNSSNoteTakingDevice";
		internal const string SettingsFileName = "GNSSNoteTakingDevice.json";

		private readonly GnssModule _gnssModule;

		private IPluginAccessor _pluginAccessor;

		/// <summary>
		/// The order matters: the module and manager must exist before they are added as modules
		/// and before the settings are loaded, because the loaded values go through Manager.
		/// </summary>
		public GnssNoteTakingDevice( PluginConfiguration configuration, IServiceProvider serviceProvider,
			IPreciseTimerProvider timerProvider,
			ILoggerFactory loggerFactory
		) : base( loggerFactory )
		{
			Version = Assembly.GetExecutingAssembly().GetInformationalVersion();


			SupportsEmulation = true;
			Configuration = configuration;
			Services = serviceProvider;

			_gnssModule = new GnssModule( serviceProvider.GetRequiredService<IGnssReceiverHost>(),
				serviceProvider,
				serviceProvider.GetRequiredService<ISocketProvider>(),
				timerProvider,
				serviceProvider.GetRequiredService<IAsyncDispatcher>(),
				serviceProvider.GetRequiredService<IViewFactory>(),
				serviceProvider.GetRequiredService<IViewModelLocator>(),
				LoggerFactory );

			Manager = new GnssPluginManager( configuration, _gnssModule, this, LoggerFactory );

			AddModuleWithoutEvents( Manager );
			AddModuleWithoutEvents( _gnssModule );

			// Load!
			Manager.LoadSettings( this, SettingsFileName );
		}

		public override string Name
		{
			get
			{
				return PluginName;
			}
		}

		public int CommunicationDelay
		{
			get
			{
				return Manager.CommunicationDelay;
			}
			set
			{
				Manager.CommunicationDelay = value;
			}
		}

		public override string DisplayName
		{
			get
			{
				return Properties.Resources.GNSSNoteTaking;
			}
		}

		public override string Version
		{
			get;
		}

		public IGnssModule GnssModule
		{
			get
			{
				return _gnssModule;
			}
		}

		/// <inheritdoc />
		public Task<NmeaEmulator> GetEmulator()
		{
			return GnssModule.GetEmulator();
		}

		public override string ImagePath
		{
			get
			{
				return Manager.ImagePath;
			}
		}

		public IServiceProvider Services
		{
			get;
		}

		public GnssPluginManager Manager
		{
			get;
		}

		public PluginConfiguration Configuration
		{
			get;
		}

		public int TotalObservers => 1;

		// Built on first use: the button view model holds a WPF Color, so building the list loads WPF.
		public IList<QuadFieldViewButtonViewModel> QuadFieldViewButtons => _quadFieldViewButtons ??= new List<QuadFieldViewButtonViewModel>();

		private IList<QuadFieldViewButtonViewModel> _quadFieldViewButtons;

		// Key presses the module does not consume (from the emulator window) go through this device's handler to the
		// manager. Subscribed when the emulator is enabled, not in the constructor: the handler's type takes WPF key
		// types, which load WPF.
		private void RouteEmulatorKeys()
		{
			_gnssModule.ExtraneousKeyPress -= WhenExtraneousKeyPress;
			_gnssModule.ExtraneousKeyPress += WhenExtraneousKeyPress;
		}

		private void WhenExtraneousKeyPress( KeyPressArgs args, ModifierKeys modifiers ) => HandleKeyPress( args.Key, modifiers );

		/// <summary>
		/// This device provides no field observer, so any caller that reads this property gets an
		/// exception.
		/// </summary>
		public IFieldObserver FieldObserver
		{
			get
			{
				throw new NotSupportedException();
			}
		}

		public bool HasStackedPlots => Manager.HasStackedPlots;
		public int PlotsPerStack => Manager.PlotsPerStack;
		public double StackAlleyLength => Manager.StackAlleyLength;

		public void HandleKeyPress( Key key, ModifierKeys modifierKeys )
		{
			Manager.HandleKeyPress( key, modifierKeys );
		}

		/// <summary>
		/// The disconnect handler is removed first, so disabling the module cannot start a second
		/// disable through WhenGnssModuleDisables.
		/// </summary>
		protected override async Task DisableDevice()
		{
			GnssModule.Disconnected -= WhenGnssModuleDisables;

			await GnssModule.Disable();

			// The emulator flag is cleared before hiding its control, so the next enable uses a
			// real connection unless the flag is set again.
			if( EnableEmulator )
			{
				Logger.LogDebug( "Disabled GNSS after emulator had been enabled" );

				EnableEmulator = false;
				FloatingGnssEmulatorControl emulatorControl = await GnssModule.GetEmulatorControl();
				await emulatorControl.Hide();
			}

			if( _pluginAccessor != null )
			{
				_pluginAccessor.Plugins.PlotCollectors.DeviceEnabled -= WhenPlotCollectorDeviceEnables;
			}
		}

		protected override async Task<bool> EnableDevice()
		{
			IPluginAccessor accessor = Services.GetRequiredService<IPluginAccessor>();

			// Enabling fails whenever any GNSS plugin is already enabled, because only one may run
			// at a time.
			if( accessor != null && accessor.AllEnabledDeviceInterfaces.Count > 0 )
			{
				foreach( IDevice device in accessor.AllEnabledDeviceInterfaces )
				{
					if( device is IGnssPlugin )
					{
						throw new InvalidOperationException( "Cannot have multiple GNSS plugins enabled at once" );
					}
				}
			}

			if( accessor?.Plugins.PlotCollectors.ActivePlotCollectorInterface != null )
			{
				// If the cable emulator is active, then the plot collector device will be forced off
				// to allow the cable emulator to operate.
				//
				// If this plugin were enabled, it would enable the cable emulator, which would open this plugin
				// independently, but as a cable mode plugin because of the above conditional or the condition
				// in the plotcollector.
				//
				// What ends up happening is that the plotcollector device doesn't close properly and ends up
				// in a wedged state and the app must be restarted.
				//
				// Preventing the cable emulator from being enabled is much simpler than any workaround to allow
				// it and have permit the plotcollector to disable.
				//
				// If the PC is allowed to be open with this plugin, then the please disable the plot collector
				// device to use this plugin

				throw new DeviceEnableException( string.Format( Properties.Resources
					.The__0__should_not_be_used_when_a__1__device_is_enabled_Use_the_GNSS_Attachment_plugin_instead,
					DisplayName, accessor.Plugins.PlotCollectors.ActivePlotCollectorInterface.Name ) );
			}

			// Keeps the accessor so DisableDevice can unsubscribe, and watches for a plot
			// collector that is enabled after this device.
			if( accessor != null )
			{
				_pluginAccessor = accessor;
				_pluginAccessor.Plugins.PlotCollectors.DeviceEnabled += WhenPlotCollectorDeviceEnables;
			}
			
			if( EnableEmulator )
			{
				// This device is attached to cable emulator
				Logger.LogInformation( "Enabling GNSS plugin emulator" );

				RouteEmulatorKeys();
				await GnssModule.EnableEmulator();
				FloatingGnssEmulatorControl emulatorControl = await GnssModule.GetEmulatorControl();
				await emulatorControl.Show();
			}
			else
			{
				// While Enable runs, a connection error is turned into a DeviceEnableException.
				// The handler is removed in finally, so errors after enabling do not throw from
				// here.
				_gnssModule.Error += WhenConnectionErrorOccurs;

				try
				{
					// Success just means there were no errors detected in the connection process.
					// There could still be errors during the operating process,
					// which will be conveyed via the UI updates.
					await _gnssModule.Enable();
				}
				finally
				{
					_gnssModule.Error -= WhenConnectionErrorOccurs;
				}
			}

			// Subscribed only after a successful enable, so a disconnect during setup does not
			// start a disable.
			GnssModule.Disconnected += WhenGnssModuleDisables;

			// Runs once per settings file: the warning is shown only if a legacy offset was set,
			// the offset is then zeroed and the flag is saved at once, so the migration does not
			// repeat.
			if( !Manager.OffsetMigrationPerformed )
			{
				// If the settings need migration

				// Did the user actually configure the offsets?
				if( Manager.HasConfiguredLegacyOffset )
				{
					// Let the user know what's up
					UserNotificationPost.SendNormal( Properties.Resources.OffsetMigrationWarning,
						Properties.Resources.OffsetMigrationCaption );
				}

				Manager.CenterWidthOffset = 0; // zero out the center width offset

				Manager.OffsetMigrationPerformed = true;
				
				// Now write out new settings
				StoreSettings();
			}

			// A false result means the module is enabled but has no connection yet.
			return GnssModule.ConnectionAvailable;
		}

		protected override async Task SaveSettingsCore()
		{
			await base.SaveSettingsCore();

			StoreSettings();
		}

		private void StoreSettings()
		{
			Manager.StoreSettings( this, SettingsFileName );
		}

		private void WhenConnectionErrorOccurs( object sender, GnssDeviceErrorEventArgs e )
		{
			throw new DeviceEnableException( Properties.Resources
				.Failed_to_connect_to_GNSS_device___Ensure_port_and_baudrate_is_configured_correctly_, e.Exception );
		}

		/// <summary>
		/// The handler removes itself before disabling, so repeated disconnect events do not
		/// trigger more than one disable. The disable runs through HandleAsync so the event's
		/// raiser can await it.
		/// </summary>
		private async void WhenGnssModuleDisables( object sender, AsyncEventArgs e )
		{
			Logger.LogDebug( "Received GNSS module disabled event" );
			_gnssModule.Disconnected -= WhenGnssModuleDisables;
			await e.HandleAsync( async () => await base.Disable( true ) );
		}

		/// <summary>
		/// Throwing from this event handler is how enabling a plot collector is refused while this
		/// device is on.
		/// </summary>
		private void WhenPlotCollectorDeviceEnables( object sender, EnabledEventArgs e )
		{
			if( _pluginAccessor != null )
			{
				if( sender is IPlotCollector pc )
				{
					// Only one of the three may be enabled.
					// Since the PC device monitors for these changes,
					// it cannot be enabled.
					// The cable emulator must be able to enable and disable
					// as Cable emulator is used when keyboard inputs are
					// remapped from ALEF to NT-Proto
					throw new DeviceEnableException( string.Format( Properties.Resources
						.The__0__should_not_be_used_when_a__1__device_is_enabled_Use_the_GNSS_Attachment_plugin_instead,
						DisplayName, pc.Name ) );
				}
			}
		}
	}
}
