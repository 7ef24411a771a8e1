/*
 * View model for a screen that drives an NMEA emulator handed over in the screen message: it
 * exposes the emulator's position, heading, speed and pause state for binding, and commands that
 * change them. OnAppeared passes the message's emulator to UpdateEmulator, which moves the event
 * subscriptions from any previous emulator to the new one and installs a fresh navigator of the
 * same kind. Choosing a navigator type builds a new navigator, hands it to the emulator and swaps
 * SubPanelViewModel for the matching sub-panel. Speeds are shown in km/h or mph by the device
 * display setting and stored in m/s. The setters and commands dereference the emulator, so they
 * need UpdateEmulator to have run first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Gnss.Plugin.ViewModels;
using ELBELIA.Gnss.Plugin.Views;
using DorneBex.Core;
using SELVEREN.Common.Units;
using SELVEREN.Common.Core.Units;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using SELVEREN.Common;

namespace ELBELIA.Gnss.Plugin.Views;

[Injectable(InjectAs.Transient)]
public partial class GnssEmulatorControlViewModel : ScreenViewModel<GnssEmulatorControlMessage>, IScreenChangeMessageDefaultProvider
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly IServiceProvider _serviceProvider;

    [ObservableProperty]
    private bool _canChangeHeading;

    [ObservableProperty]
    private bool _canChangeSpeed;

    /// <summary>
    /// Null until UpdateEmulator runs; the getters below fall back to 0 or null in that case.
    /// </summary>
    private NmeaEmulator _emulator;

    [ObservableProperty]
    private IEmulatorNavigatorControlViewModel _subPanelViewModel;

    public GnssEmulatorControlViewModel(IServiceProvider serviceProvider, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _serviceProvider = serviceProvider;
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    public bool CanChangeLatitude => true;
    public bool CanChangeLongitude => true;

    /// <summary>
    /// The setter is silently ignored when the navigator cannot change heading, and it raises no
    /// notification itself, so the view refreshes only through the emulator's HeadingChanged event.
    /// </summary>
    public double Heading {
        get => _emulator?.Heading ?? 0;
        set {
            if (_emulator.Navigator is IHeadingChangeableNavigatorEmulator navigator) {
                navigator.Heading = value;
            }
        }
    }

    /// <summary>
    /// True both when there is no emulator yet and when its state is Paused.
    /// </summary>
    public bool IsPaused => _emulator?.State is null or NmeaEmulator.NmeaEmulatorState.Paused;

    public double Latitude {
        get => _emulator?.Position.Latitude ?? 0;
        set {
            OnPropertyChanging();
            _emulator.Position.Latitude = value;
            OnPropertyChanged();
        }
    }

    public double Longitude {
        get => _emulator?.Position.Longitude ?? 0;
        set {
            OnPropertyChanging();
            _emulator.Position.Longitude = value;
            OnPropertyChanged();
        }
    }

    public EmulatorNavigatorType NavigatorType { get; private set; }

    /// <summary>
    /// Returns new instances on each read; these still match NavigatorType because equality is by
    /// InternalType, not by reference.
    /// </summary>
    public IEnumerable<EmulatorNavigatorType> NavigatorTypes =>
        new EmulatorNavigatorType[] { new ManualEmulatorNavigatorType(), new SerpentineEmulatorNavigatorType() };

    public GnssPosition Position => _emulator?.Position;

    /// <summary>
    /// Supplied from outside; while it is null the reset command cannot execute.
    /// </summary>
    public Func<NmeaEmulator, Task> ResetAction { get; set; }

    public double Speed {
        get {
            if (_emulator == null) {
                return 0;
            }
            // The emulator keeps speed in m/s; for example 10 m/s reads as 36 in km/h.
            UnitValue unitValue = new UnitValue(_emulator.InternalSpeed.MetersPerSecond, Unit.MetersPerSecond);
            return unitValue.ConvertTo(SpeedUnit).ToDouble();
        }
        set {
            // Values entered in the display unit are converted back to m/s, so 36 km/h becomes 10
            // m/s; navigators that cannot change speed ignore the value.
            if (_emulator.Navigator is ISpeedChangeableNavigatorEmulator navigator) {
                OnPropertyChanging();
                UnitValue unitValue = new UnitValue(value, SpeedUnit);
                navigator.Speed = unitValue.ConvertTo(Unit.MetersPerSecond).ToDouble();
                OnPropertyChanged();
            }
        }
    }

    public Unit SpeedUnit {
        get => Devices.DeviceProperties.DevicePropertyFormatter.DisplayUnits == Devices.DeviceProperties.Units.Metric ? Unit.KilometersPerHour : Unit.MilesPerHour;
    }

    public string SpeedUnitString {
        get => Devices.DeviceProperties.DevicePropertyFormatter.DisplayUnits == Devices.DeviceProperties.Units.Metric ? Unit.KilometersPerHour.ToShortString() : Unit.MilesPerHour.ToShortString();
    }

    IScreenChangeMessage IScreenChangeMessageDefaultProvider.CreateScreenMessage() => new GnssEmulatorControlMessage();

    [RelayCommand]
    private async Task SetNavigatorType(EmulatorNavigatorType navigatorType) {
        await SetNavigatorType(navigatorType.InternalType);
    }

    public override async Task OnAppeared(GnssEmulatorControlMessage message)
    {
        await base.OnAppeared(message);
        await UpdateEmulator(message.Emulator);
    }

    /// <summary>
    /// The emulator must not be null, because its Navigator is read before anything else.
    /// </summary>
    public async Task UpdateEmulator(NmeaEmulator emulator)
    {
        // Unhooking the old emulator first keeps its events from updating this view after the
        // switch.
        if (_emulator != null) {
            _emulator.HeadingChanged -= OnEmulatorOnHeadingChanged;
            _emulator.SpeedChanged -= OnEmulatorOnSpeedChanged;
            _emulator.PositionChanged -= OnEmulatorOnPositionChanged;
            _emulator.StateChanged -= OnEmulatorStateChanged;
        }

        _emulator = emulator;

        // SetNavigatorType replaces the emulator's current navigator with a newly built one of the
        // same kind, reset to a speed of one display unit. A navigator of any other kind leaves
        // NavigatorType and the CanChange flags as they were.
        if (emulator.Navigator is ManualEmulatorNavigator) {
            await SetNavigatorType(EmulatorNavigatorTypeInternal.Manual);
            SubPanelViewModel = new ManualEmulatorNavigatorControlViewModel(_emulator, _loggerFactory);
        } else if (emulator.Navigator is SerpentineEmulatorNavigator) {
            await SetNavigatorType(EmulatorNavigatorTypeInternal.Serpentine);
            SubPanelViewModel = new SerpentineEmulatorNavigatorControlViewModel(_emulator, _loggerFactory);
        }

        _emulator.HeadingChanged += OnEmulatorOnHeadingChanged;
        _emulator.SpeedChanged += OnEmulatorOnSpeedChanged;
        _emulator.PositionChanged += OnEmulatorOnPositionChanged;
        _emulator.StateChanged += OnEmulatorStateChanged;

        // Refreshes every bound value at once, since the emulator behind them has been replaced.
        OnPropertyChanged(nameof(CanChangeHeading));
        OnPropertyChanged(nameof(CanChangeSpeed));
        OnPropertyChanged(nameof(CanChangeLatitude));
        OnPropertyChanged(nameof(CanChangeLongitude));
        OnPropertyChanged(nameof(IsPaused));
        OnPropertyChanged(nameof(Latitude));
        OnPropertyChanged(nameof(Longitude));
        OnPropertyChanged(nameof(Heading));
    }

    private bool CanResetEmulator() => ResetAction != null;

    [RelayCommand(CanExecute = nameof(CanChangeHeading))]
    private void ChangeHeading(double amount)
    {
        // Adding 360 before the modulo wraps negative turns, for example 10 + (-30) + 360 = 340;
        // the result stays in 0 to 360 only while Heading + amount is above -360.
        Heading = (Heading + amount + 360) % 360;
    }

    [RelayCommand(CanExecute = nameof(CanChangeSpeed))]
    private void ChangeSpeed(double amount)
    {
        Speed += amount;
    }

    private void CreateManualNavigator()
    {
        ManualEmulatorNavigator navigator;

        {
            // The start speed is one display unit, about 0.278 m/s in km/h or 0.447 m/s in mph;
            // the second constructor argument is 0.
            UnitValue unitValue = new UnitValue(1, SpeedUnit);
			navigator = new ManualEmulatorNavigator(
				unitValue.ConvertTo(Unit.MetersPerSecond).ToDouble(),
				0);
        }

        _emulator.SetNavigator(navigator);
        SubPanelViewModel = new ManualEmulatorNavigatorControlViewModel(_emulator, _loggerFactory);
    }

    private async Task CreateSerpentineNavigator()
    {
		// The serpentine navigator is created asynchronously from the service provider and the
		// emulator's current position.
		var serpentineNavigator = await SerpentineEmulatorNavigator.Create(_serviceProvider, Position);

        UnitValue unitValue = new UnitValue(1, SpeedUnit);
        serpentineNavigator.Speed = unitValue.ConvertTo(Unit.MetersPerSecond).ToDouble();

        _emulator.SetNavigator(serpentineNavigator);
		SubPanelViewModel = new SerpentineEmulatorNavigatorControlViewModel(_emulator, _loggerFactory);
    }

    /// <summary>
    /// These handlers turn emulator events into property change notifications for the matching
    /// bound properties.
    /// </summary>
    private void OnEmulatorOnHeadingChanged(object sender, NmeaEmulator.EmulatorHeadingChangedEventArgs args) => OnPropertyChanged(nameof(Heading));
    private void OnEmulatorOnPositionChanged(object sender, NmeaEmulator.EmulatorPositionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(Latitude));
        OnPropertyChanged(nameof(Longitude));
    }
    private void OnEmulatorOnSpeedChanged(object sender, NmeaEmulator.EmulatorSpeedChangedEventArgs args) => OnPropertyChanged(nameof(Speed));
    private void OnEmulatorStateChanged(object sender, ValueChangedEventArgs<NmeaEmulator.NmeaEmulatorState> e) => OnPropertyChanged(nameof(IsPaused));

    [RelayCommand]
    private void PauseEmulator()
    {
        // IsPaused is raised here directly as well as from StateChanged.
        _emulator.Pause();
        OnPropertyChanged(nameof(IsPaused));
    }
    [RelayCommand(CanExecute = nameof(CanResetEmulator))]
    private void ResetEmulator()
    {
        ResetAction.Invoke(_emulator);
    }

    [RelayCommand(CanExecute = nameof(CanChangeLatitude))]
    private void SetLatitude(double newLatitude)
    {
        Latitude = newLatitude;
    }

    [RelayCommand(CanExecute = nameof(CanChangeLongitude))]
    private void SetLongitude(double newLongitude)
    {
        Longitude = newLongitude;
    }

    /// <summary>
    /// NavigatorType changing and changed notifications bracket the whole switch, so bindings see
    /// one change even though the navigator and sub-panel are replaced in between.
    /// </summary>
    private async Task SetNavigatorType(EmulatorNavigatorTypeInternal navigatorType)
    {
        OnPropertyChanging(nameof(NavigatorType));

        switch (navigatorType) {
        case EmulatorNavigatorTypeInternal.Manual:
            CreateManualNavigator();
            NavigatorType = new ManualEmulatorNavigatorType();
            break;
        case EmulatorNavigatorTypeInternal.Serpentine:
            await CreateSerpentineNavigator();
            NavigatorType = new SerpentineEmulatorNavigatorType();
            break;
        default:
            // Only Manual and Serpentine are handled; any other value throws before the navigator
            // or flags change.
            throw new ArgumentException("Unknown emulator navigator type.", nameof(navigatorType));
        }

        // The flags come from the capabilities of the navigator just installed, and they serve as
        // CanExecute for the heading and speed commands.
        CanChangeSpeed = _emulator.Navigator is ISpeedChangeableNavigatorEmulator;
        CanChangeHeading = _emulator.Navigator is IHeadingChangeableNavigatorEmulator;

        OnPropertyChanged(nameof(NavigatorType));
    }

    [RelayCommand]
    private void UnpauseEmulator()
    {
        _emulator.Unpause();
        OnPropertyChanged(nameof(IsPaused));
    }

    public enum EmulatorNavigatorTypeInternal {
        Manual,
        Serpentine
    }

    /// <summary>
    /// Wraps the enum with a display name for selection lists; ToString returns that name.
    /// </summary>
    public abstract class EmulatorNavigatorType : IEquatable<EmulatorNavigatorType> {
        public abstract string DisplayName { get; }

        protected EmulatorNavigatorType(EmulatorNavigatorTypeInternal internalType) {
            this.InternalType = internalType;
        }

        public EmulatorNavigatorTypeInternal InternalType { get; }

        public bool Equals(EmulatorNavigatorType other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;

            return InternalType == other.InternalType;
        }

        /// <summary>
        /// The static object.Equals handles nulls on either side and then calls the virtual
        /// Equals(object).
        /// </summary>
        public static bool operator ==(EmulatorNavigatorType left, EmulatorNavigatorType right) => Equals(left, right);

        public static bool operator !=(EmulatorNavigatorType left, EmulatorNavigatorType right) => !Equals(left, right);

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same runtime type, not just a shared base.
            if (obj.GetType() != GetType()) return false;

            return Equals((EmulatorNavigatorType)obj);
        }

        /// <summary>
        /// Hashes by enum value, matching equality by InternalType.
        /// </summary>
        public override int GetHashCode() => (int)InternalType;
        public override string ToString() => DisplayName;
    }

    public class ManualEmulatorNavigatorType : EmulatorNavigatorType {
        public ManualEmulatorNavigatorType() : base(EmulatorNavigatorTypeInternal.Manual) { }

        public override string DisplayName => "Manual";
    }

    public class SerpentineEmulatorNavigatorType : EmulatorNavigatorType {
        public SerpentineEmulatorNavigatorType() : base(EmulatorNavigatorTypeInternal.Serpentine) { }

        public override string DisplayName => "Serpentine";
    }
}
