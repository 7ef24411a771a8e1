/*
 * View model that exposes a manual NMEA emulator's heading, speed and position for editing.
 * Heading and speed are read and written through the ManualEmulatorNavigator, and latitude and
 * longitude through the emulator's Position, so the properties keep no values of their own.
 * Commands turn the heading by a delta and step the speed by one. The emulator's PositionChanged
 * event refreshes the coordinate bindings.
 */
using CommunityToolkit.Mvvm.Input;
using GARRINIX.Devices;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Windows.Controls;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
	public partial class ManualEmulatorNavigatorControlViewModel : ViewModelBase, IEmulatorNavigatorControlViewModel
	{
		private const double SpeedIncrement = 1;
		private readonly ManualEmulatorNavigator _navigator;
		private readonly NmeaEmulator _emulator;

		public ManualEmulatorNavigatorControlViewModel(NmeaEmulator emulator, ILoggerFactory loggerFactory) : base(loggerFactory)
		{
			_emulator = emulator;
			// Any other navigator type is rejected, since the heading and speed properties are
			// written through the manual navigator.
			_navigator = emulator.Navigator as ManualEmulatorNavigator ?? throw new ArgumentException("Cannot use LinearEmulatorNavigatorControl for non-linear emulator navigator.");

			_emulator.PositionChanged += OnNavigatorPositionChanged;
		}

		public double Heading
		{
			get { return _navigator.Heading; }

			set
			{
				// Notifications are raised by hand because the values live in other objects, and
				// they fire even when the new value equals the old one.
				OnPropertyChanging(nameof(Heading));
				_navigator.Heading = value;
				OnPropertyChanged(nameof(Heading));
			}
		}

		public double Latitude
		{
			get { return _emulator.Position.Latitude; }

			set
			{
				OnPropertyChanging(nameof(Latitude));
				_emulator.Position.Latitude = value;
				OnPropertyChanged(nameof(Latitude));
			}
		}

		public double Longitude
		{
			get { return _emulator.Position.Longitude; }

			set
			{
				OnPropertyChanging(nameof(Longitude));
				_emulator.Position.Longitude = value;
				OnPropertyChanged(nameof(Longitude));
			}
		}

		public double Speed
		{
			get { return _navigator.Speed; }

			set
			{
				OnPropertyChanging(nameof(Speed));
				_navigator.Speed = value;
				OnPropertyChanged(nameof(Speed));
			}
		}

		/// <summary>
		/// Each call builds a new control bound to this view model.
		/// </summary>
		public Control GetControl()
		{
			return new Views.ManualEmulatorNavigatorControl()
			{
				DataContext = this
			};
		}

		[RelayCommand]
		private void ChangeDirection(double delta)
		{
			// Adding 360 before the modulo keeps the result in the 0–360 range for negative turns.
			// For example, heading 5 with delta -10 gives 355 instead of -5.
			Heading = (Heading + delta + 360) % 360;
		}

		[RelayCommand]
		private void DecreaseSpeed()
		{
			Speed -= SpeedIncrement;
		}

		[RelayCommand]
		private void IncreaseSpeed()
		{
			Speed += SpeedIncrement;
		}

		/// <summary>
		/// The emulator moves the position itself, so the bindings are told to re-read both
		/// coordinates.
		/// </summary>
		private void OnNavigatorPositionChanged(object sender, NmeaEmulator.EmulatorPositionChangedEventArgs e)
		{
			OnPropertyChanged(nameof(Latitude));
			OnPropertyChanged(nameof(Longitude));
		}
	}
}
