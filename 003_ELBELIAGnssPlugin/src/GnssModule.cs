/*
 * Connects a GNSS receiver, either over a serial port with a chosen or auto-detected receiver type
 * or as an NMEA emulator, and mirrors each position it reports into registered device properties
 * such as latitude, speed, heading, dilution and fix quality, re-raising the device's events to
 * its own subscribers. Enable runs Reconnect, then DetatchGnssDevice, then AttachGnssDevice.
 * Attaching subscribes the position, fix, error, satellite and status handlers and hooks an NTRIP
 * controller. Disable undoes this: NTRIP, device, watchdog timer, position queue and worker
 * thread. A watchdog timer, guarded by _gate, marks the fix invalid when positions stop arriving.
 * Headings are smoothed and limited before they set ThresholdHeading.
 */
#region Using Directives

using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Ports;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using DotNext.Threading;
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Plugins;
using DorneBex.Core;
using SELVEREN.Common.Core.IO;
using JS.Common.IO.Ports;
using DorneBex.Core.Timers;
using SELVEREN.Common.Units;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Devices.Ublox;
using GARRINIX.Geometry;
using GARRINIX.Ntrip;
using GARRINIX.Positioning;
using GARRINIX.Units;
using SELVEREN.Common;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using ELBELIA.Gnss.Plugin.Properties;

#endregion

namespace ELBELIA.Gnss.Plugin;

/// <summary>
///     Plugin device for the GNSS
/// </summary>
public partial class GnssModule : DeviceModule, IGnssModule
{
    #region Fields

    /// <summary>
    /// Due time and period, in milliseconds, of the data watchdog timer. CalculateUpdateRate
    /// shortens only the next due time, so the period always stays at this value.
    /// </summary>
    private const int DefaultDataClockRate = 5000;
    /// <summary>
    /// Degrees. When the smoothed heading differs from the average of the saved headings by more
    /// than this, CalculateAdjustedHeading pulls the result back toward that average. The same
    /// value also appears inside its formula.
    /// </summary>
    private const int HeadingDiffLimit = 45;
    /// <summary>
    /// Below this speed a new heading is used only if the distance covered since the last position
    /// beats what this speed would cover in the elapsed time.
    /// </summary>
    public const double SpeedThresholdMilesPerHour = 0.5;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Lock around every creation, change and disposal of _dataClock, and around the fix
    /// notification logic in RaiseDevicePropertyChanged.
    /// </summary>
    private readonly object _gate = new ();
    private readonly IGnssReceiverHost _receiverHost;
    private readonly IServiceProvider _serviceProvider;
    private readonly ISocketProvider _socketProvider;
    private readonly IMapProjectManager _mapProjectManager;
    /// <summary>
    /// One-slot semaphore. The position handler takes it with a blocking Wait to add to
    /// _positionsToProcess and start the worker thread. Disable takes it asynchronously before it
    /// completes and disposes the queue, so no add can land on a disposed collection.
    /// </summary>
    private readonly SemaphoreSlim _positionLock = new(1, 1);
    private readonly IPreciseTimerProvider _timerProvider;
    /// <summary>
    /// Data watchdog timer. It is null until CreateDataTimer runs and is set back to null by
    /// Disable.
    /// </summary>
    private Timer? _dataClock;
    private DevicePropertyGrouping? _diagnosticsGroup;
    /// <summary>
    /// The warning toast from the last fix-quality drop. It is kept so that a recovery within 250
    /// ms can dismiss it instead of posting a second toast.
    /// </summary>
    private ToastNotification? _fixQualityWorsenedMessage;
    /// <summary>
    /// The warning toast from the last fix-type change for the worse. A recovery within 300 ms
    /// dismisses it.
    /// </summary>
    private ToastNotification? _fixTypeWorsenedMessage;
    private IGnssDevice? _gnssDevice;
    /// <summary>
    /// Message of the last fatal device error. A repeat of the same message is logged but gets no
    /// second toast.
    /// </summary>
    private string? _lastErrorMessage;
    /// <summary>
    /// Name of the map for which the emulator's start point was last set.
    /// OnActiveMapActiveMapChanged skips events for this same map.
    /// </summary>
    private string? _lastMap;
    private Thread? _positionReceivedThread;
    private CancellationTokenSource? _positionReceiveThreadCancellationToken;
    /// <summary>
    /// Positions waiting for the worker thread. A new one is created on each Enable. Disable
    /// completes it, disposes it and sets it to null.
    /// </summary>
    private BlockingCollection<GnssPosition>? _positionsToProcess;
    /// <summary>
    /// True while a reconnect is in progress. The watchdog then ignores a missing or disabled
    /// device instead of disabling the module.
    /// </summary>
    private bool _reconnecting;
    /// <summary>
    /// Set when PortName, BaudRate or ReceiverType change. SaveSettingsCore reads it to decide
    /// whether to reconnect.
    /// </summary>
    private bool _reconnectionRequired;
    /// <summary>
    /// Recent raw headings with their position time stamps. SoftenHeading averages them and prunes
    /// entries older than 400 ms.
    /// </summary>
    private ConcurrentQueue<Tuple<double, DateTime?>> _headingsForSoftening = new();
    /// <summary>
    /// Time stamps of headings whose difference from the saved average exceeded 60 degrees. Entries
    /// older than 4 s are pruned.
    /// </summary>
    private ConcurrentQueue<DateTime?> _ignoredHeadingTimeStamp = new();
    /// <summary>
    /// Last satellite count that was logged, so a log entry is written only when the count changes.
    /// </summary>
    private int _satellitesInView;
    /// <summary>
    /// Headings actually chosen, after any adjustment. They are capped in number by
    /// DequeueExtraStoredHeadings and averaged to judge each new heading.
    /// </summary>
    private ConcurrentQueue<double> _savedHeadings = new();

    /// <summary>
    /// Builds the emulator and its floating control together, at most once, on first await.
    /// IsValueCreated is checked elsewhere so that a merely hiding or resetting path never forces
    /// them into existence.
    /// </summary>
    private readonly AsyncLazy<(NmeaEmulator, FloatingGnssEmulatorControl)> _lazyEmulation;
    #endregion

    #region Constructors

    /// <summary>
    ///     Initializes a new instance of the <see cref="GnssModule" /> class.
    /// </summary>
    /// <param name="receiverHost">The receiver Host.</param>
    /// <param name="serviceProvider">The service provider.</param>
    /// <param name="socketProvider">The socket provider.</param>
    /// <param name="timerProvider">The timer provider.</param>
    /// <param name="dispatcher">The dispatcher.</param>
    /// <param name="viewFactory">The view factory.</param>
    /// <param name="viewModelLocator">The view model locator.</param>
    /// <param name="loggerFactory">The logger factory.</param>
    /// <exception cref="ArgumentNullException">
    ///     <paramref name="receiverHost" />
    ///     <paramref name="serviceProvider" />
    ///     <paramref name="socketProvider" />
    ///     or
    ///     <paramref name="loggerFactory" /> is <see langword="null" />.
    /// </exception>
    public GnssModule(IGnssReceiverHost receiverHost, IServiceProvider serviceProvider, ISocketProvider socketProvider,
        IPreciseTimerProvider timerProvider, IAsyncDispatcher dispatcher, IViewFactory viewFactory,
        IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _receiverHost = receiverHost ?? throw new ArgumentNullException(nameof(receiverHost));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _socketProvider = socketProvider ?? throw new ArgumentNullException(nameof(socketProvider));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        // Unlike the other dependencies, the timer provider is stored without a null check.
        _timerProvider = timerProvider;

        // The handler only logs the host's new receiver. Attaching still happens through Enable or
        // ReenableSerialDevice.
        _receiverHost.CurrentGnssDeviceChanged += OnCurrentReceiverChanged;

        // Must run before any property getter is used, because the getters read registered device
        // properties. It also assigns PositionDatasource, SettingsGroup and ConfigurationGroup.
        RegisterProperties();

        // Created with no controller. UpdateNtripReceiver attaches one whenever an NMEA device is
        // attached.
        NtripManager = new GnssNtripManager(null, _loggerFactory.CreateLogger<GnssNtripManager>());
        _mapProjectManager = serviceProvider.GetRequiredService<IMapProjectManager>();
        // Map switches move the emulator's starting point, but only once the emulator exists.
        _mapProjectManager.ActiveMapChanged += OnActiveMapActiveMapChanged;

        // The factory awaits GetEmulatorStartingPosition, so the emulator starts at the position
        // derived from the map loaded when it is first requested.
        _lazyEmulation = new AsyncLazy<(NmeaEmulator, FloatingGnssEmulatorControl)>(async ct => {
            IEmulatorNavigator navigator = new ManualEmulatorNavigator(initialSpeed: 1);
            NmeaEmulator emulator = new(10, navigator, await GetEmulatorStartingPosition());
            navigator = null;

            // The control can reset the emulator and passes stray key presses on through
            // ExtraneousKeyPress. The event is read at press time, so handlers added after
            // creation still receive them.
            FloatingGnssEmulatorControl emulatorControl = new(
                emulator,
                ResetEmulator,
                (args, modifiers) => ExtraneousKeyPress?.Invoke(args, modifiers),
                dispatcher, viewFactory, viewModelLocator);

            return (emulator, emulatorControl);
        });
    }

    #endregion

    #region Public Properties

    /// <summary>
    ///     Gets the name of the property that holds the error sigma value.
    /// </summary>
    /// <value>
    ///     The name of the error sigma property.
    /// </value>
    public string ErrorSigmaPropertyName => nameof(ErrorSigma);

    /// <summary>
    ///     Gets the name of the property that holds the error source settings collection value
    /// </summary>
    /// <value>
    ///     The name of the property.
    /// </value>
    public string ErrorSourceSettingsPropertyName => nameof(ErrorSourceSettings);

    /// <summary>
    /// Gets or sets a value indicating whether the emulator is being used to create GPS messages.
    /// </summary>
    /// <value>
    ///    <see langword="true" /> if using the emulator; otherwise, <see langword="false" />.
    /// </value>
    public bool UsingEmulator { get; set; }

    /// <summary>
    ///     The Type of receiver connected to the serial port
    /// </summary>
    public ReceiverType ReceiverType
    {
        // Stored in the device property registry. A change is seen by RaiseDevicePropertyChanged,
        // which flags a reconnect.
        get => GetPropertyValue<ReceiverType>();
        set => SetPropertyValue(value);
    }

    /// <summary>
    ///     Gets a value indicating whether the GNSS device is enabled.
    /// </summary>
    bool IGnssDevice.IsEnabled => ConnectionAvailable;

    /// <summary>
    ///     Gets a value indicating whether the connection is enabled.
    /// </summary>
    public bool ConnectionAvailable => GnssDevice?.IsEnabled == true;

    /// <summary>
    /// Gets the emulator.
    /// </summary>
    /// <returns>NmeaEmulator.</returns>
    public async Task<NmeaEmulator> GetEmulator()
    {
        // The first call builds both the emulator and the control. Later calls return the same
        // pair.
        var (emulator, _) = await _lazyEmulation.WithCancellation(CancellationToken.None);

        return emulator;
    }

    /// <summary>
    /// Moves the existing or newly created emulator back to the starting point worked out from the
    /// current map.
    /// </summary>
    public async Task ResetEmulator()
    {
        var emulator = await GetEmulator();
        await ResetEmulator(emulator);
    }

    /// <summary>
    /// Enables the emulator and the emulator control.
    /// </summary>
    public Task EnableEmulator()
    {
        // Always builds and attaches a new emulator-backed device before enabling.
        return EnableEmulator(createEmulator: true);
    }

    /// <summary>
    ///     The Name of the serial port to connect to
    /// </summary>
    public string PortName
    {
        get => GetPropertyValue<string>();
        set => SetPropertyValue(value);
    }

    /// <summary>
    ///     The baud rate to connect on the serial port
    /// </summary>
    public int BaudRate
    {
        get => GetPropertyValue<int>();
        set => SetPropertyValue(value);
    }

    /// <summary>
    ///     The Ntrip manager.
    /// </summary>
    public GnssNtripManager NtripManager { get; }

    /// <summary>
    ///     Gets update rate in Hertz the GNSS device is providing data.
    /// </summary>
    public double ReceiverUpdateRate
    {
        get => GetPropertyValue<double>();
        // Goes through the coercing setter, so a value outside the registered validator range of
        // -100 up to double.MaxValue is coerced rather than stored as is.
        set => TrySetPropertyValueWithCoerce(value);
    }

    /// <inheritdoc cref="DeviceModule.DisplayName" />
    public override string DisplayName => Resources.GnssModule_DisplayName_GNSS_Device;

    /// <summary>
    /// Passed with the fix quality's error settings to CalculateEstimatedErrors for each position
    /// that has all three dilution values. Its registered range is 0 to 6.
    /// </summary>
    public double ErrorSigma
    {
        get => GetPropertyValue<double>();
        set => SetPropertyValue(value);
    }

    /// <summary>
    ///     Gets the collection of <see cref="ErrorSourceSettings" /> that define error settings for each type of
    ///     <see cref="FixQuality" />.
    /// </summary>
    /// <value>
    ///     The error source setting.
    /// </value>
    public List<ErrorSourceSettings>? ErrorSourceSettings { get; set; }

    /// <summary>
    ///     Gets the GNSS device the module is configured to use.
    /// </summary>
    public IGnssDevice? GnssDevice
    {
        get => _gnssDevice;
        // Raises GnssDeviceChanged only when the reference changes. Setting the same instance
        // again, or null over null, stays silent.
        private set
        {
            var original = _gnssDevice;
            _gnssDevice = value;
            if (!ReferenceEquals(original, _gnssDevice))
            {
                RaiseGnssDeviceChanged(new ValueChangedEventArgs<IGnssDevice?>(value, original));
            }
        }
    }


    /// <inheritdoc cref="DeviceModule.DescriptionProvider" />
    public override IDescriptionProvider? DescriptionProvider => null;

    /// <inheritdoc cref="DeviceModule.ModuleName" />
    public override string? ModuleName => DisplayName;

    /// <summary>
    ///     Gets the latitude specified in decimal degrees on the World Geodetic System datum.
    /// </summary>
    public double Latitude
    {
        // Returns NaN while the device has no position. Otherwise it returns the last value set by
        // WhenGnssPositionReceived.
        get => GnssDevice?.Position == null ? double.NaN : GetPropertyValue<double>();
        set => SetPropertyValue(value);
    }

    /// <summary>
    ///     Gets the longitude specified in decimal degrees on the World Geodetic System datum.
    /// </summary>
    public double Longitude
    {
        get => GnssDevice?.Position == null ? double.NaN : GetPropertyValue<double>();
        set => SetPropertyValue(value);
    }

    /// <summary>
    ///     Gets the speed in meters per second.
    /// </summary>
    public double Speed
    {
        get => GetPropertyValue<double>();
        set => SetPropertyValue(value);
    }

    /// <summary>
    ///     The current true heading in degrees relative to true North.
    /// </summary>
    public double Heading
    {
        get => GetPropertyValue<double>();
        set => SetPropertyValue(value);
    }

    /// <summary>
    ///     Gets or sets the threshold heading for tracking.
    /// </summary>
    /// <value>The threshold heading.</value>
    public double ThresholdHeading
    {
        get => GetPropertyValue<double>();
        set => SetPropertyValue(value);
    }

    /// <summary>
    ///     Gets the altitude in meters above sea level as measured at the current latitude, longitude coordinate.
    /// </summary>
    public double Altitude
    {
        get => GetPropertyValue<double>();
        set => SetPropertyValue(value);
    }

    /// <summary>
    ///     Gets the number of satellites used in the FIX.
    /// </summary>
    public int SatellitesInFix
    {
        get => GetPropertyValue<int>();
        set => SetPropertyValue(value);
    }

    /// <summary>
    ///     Gets the Estimated Horizontal Error for the Position.  This value represents the furthest distance in meters from
    ///     the
    ///     current position that the horizontal coordinates of the center of the antenna may be extended to encompass the
    ///     antenna's true position within a 95% probability.  A smaller value indicates a more accurate position.
    /// </summary>
    public double EstimatedHorizontalError
    {
        get => GetPropertyValue<double>();
        set => SetPropertyValue(value);
    }

    /// <summary>
    ///     Gets the estimated Horizontal Dilution of position.  Smaller is better.
    /// </summary>
    public double HorizontalDilution
    {
        get => GetPropertyValue<double>();
        set => SetPropertyValue(value);
    }

    /// <summary>
    ///     Gets the estimated Positional Dilution of position. Smaller is better.
    /// </summary>
    public double PositionalDilution
    {
        get => GetPropertyValue<double>();
        set => SetPropertyValue(value);
    }

    /// <summary>
    ///     Gets the estimated Vertical Dilution of position.  Smaller is better.
    /// </summary>
    public double VerticalDilution
    {
        get => GetPropertyValue<double>();
        set => SetPropertyValue(value);
    }
    #endregion

    #region Public Events

    /// <summary>
    ///     Occurs when an exception is thrown by the <see cref="IGnssDevice" />.
    /// </summary>
    public event EventHandler<GnssDeviceErrorEventArgs>? Error;

    /// <summary>
    ///     Occurs when the <see cref="FixQuality" /> changes.
    /// </summary>
    public event EventHandler<GnssFixQualityChangedEventArgs>? GnssFixQualityChanged;

    /// <summary>
    ///     Occurs when a new GPS position is reported.
    /// </summary>
    public event EventHandler<GnssPositionReceivedEventArgs>? GnssPositionReceived;

    /// <summary>
    ///     Occurs when the properties of the <see cref="GnssPositionStatus" /> change.
    /// </summary>
    public event EventHandler<GnssPositionStatusChangedEventArgs>? GnssPositionStatusChanged;

    /// <summary>
    ///     Occurs when the GPS satellite information has been received.
    /// </summary>
    public event EventHandler<GnssSatelliteInfoReceivedEventArgs>? GnssSatelliteInfoReceived;

    /// <summary>
    ///     The quality of the current SPS <see cref="FixType" />.
    /// </summary>
    /// <value>
    ///     The fix quality.
    /// </value>
    public FixQuality FixQuality
    {
        // With no device the result is Invalid, and a device reporting Invalid overrides the
        // stored value. Only otherwise is the stored value returned.
        get => GnssDevice == null ? FixQuality.Invalid :
            GnssDevice.FixQuality != FixQuality.Invalid ? GetPropertyValue<FixQuality>() : GnssDevice.FixQuality;
        set
        {
            // The comparison uses the getter, so while the device reports Invalid, assigning
            // Invalid does nothing and raises nothing.
            if (FixQuality == value)
            {
                return;
            }

            SetPropertyValue(value);
            // The event carries the new quality with the fix type as the getter currently reports
            // it.
            RaiseGnssFixQualityChanged(new GnssFixQualityChangedEventArgs(value, FixType));
        }
    }

    /// <summary>
    ///     Gets the fix type.
    /// </summary>
    /// <value>
    ///     The type of the fix.
    /// </value>
    public FixType FixType
    {
        // NotAvailable or Unknown reported by the device take priority over the stored value, just
        // as Invalid does for FixQuality.
        get => GnssDevice == null ? FixType.NotAvailable :
            GnssDevice.FixType is FixType.NotAvailable or FixType.Unknown ? GnssDevice.FixType : GetPropertyValue<FixType>();
        set
        {
            if (FixType == value)
            {
                return;
            }

            SetPropertyValue(value);
            RaiseGnssFixQualityChanged(new GnssFixQualityChangedEventArgs(FixQuality, value));
        }
    }

    /// <summary>
    ///     Gets the <see cref="GnssPosition" /> provided by the <see cref="IGnssDevice" />.
    /// </summary>
    /// <value>
    ///     The position.
    /// </value>
    public GnssPosition? Position => GnssDevice?.Position;

    /// <summary>
    ///     Gets the last position that was received.  This is needed to compare the time stamps between the last received
    ///     position and the current position.
    /// </summary>
    /// <value>
    ///     The last received.
    /// </value>
    public GnssPosition? LastReceived { get; private set; }

    /// <summary>
    ///     Gets the <see cref="GnssPositionStatus" />.
    /// </summary>
    /// <value>
    ///     The GPS status.
    /// </value>
    public GnssPositionStatus Status => GnssDevice!.Status;

    /// <summary>
    ///     Gets the <see cref="GnssSatelliteInfo" />.
    /// </summary>
    /// <value>
    ///     The satellite information.
    /// </value>
    public GnssSatelliteInfo? SatelliteInfo => GnssDevice!.SatelliteInfo;

    /// <inheritdoc />
    public async Task Disable()
    {
        // NTRIP is dropped first, and only when it is connected.
        if (NtripManager?.ConnectionState == NtripConnectionState.Connected)
        {
            NtripManager.Disconnect();
        }

        // When both the module and its device are already off, only a log entry is written. The
        // timer, queue and thread teardown below runs in both cases.
        if (!IsEnabled && GnssDevice?.IsEnabled != true)
        {
            Logger.LogInformation("GNSS device was disabled previously");
        }
        else
        {
            Logger.LogInformation("Disabling Gnss Module");

            // Read before the device is disabled and without awaiting the lazy value.
            // IsValueCreated is tested first, so this check never builds the emulator.
            var wasEmulatorEnabled = _lazyEmulation.IsValueCreated && _lazyEmulation.Value is { Value.Item1.IsEnabled: true, };

            if (GnssDevice != null)
            {
                await GnssDevice.DisableAsync();
            }

            if (wasEmulatorEnabled)
            {
                Logger.LogInformation("Disabling GNSS emulator");
                var emulatorControl = await GetEmulatorControl();
                await emulatorControl.Hide();

                // Only in the emulator case is the device reference cleared here, which raises
                // GnssDeviceChanged. A serial device stays referenced.
                GnssDevice = null;
            }

            IsEnabled = false;
            // Disconnected handlers are awaited before teardown of the timer and queue starts.
            await RaiseDisabled();
        }

        // The timer is disposed under the same lock that creates and changes it, so a concurrent
        // handler sees either the live timer or null.
        lock (_gate)
        {
            if (_dataClock != null)
            {
                _dataClock.Dispose();
                _dataClock = null;
            }
        }

        UsingEmulator = false;

        // The control is hidden whenever it has ever been built, whether or not the emulator was
        // running.
        if (_lazyEmulation.IsValueCreated)
        {
            Logger.LogDebug("Hiding emulator control.");
            var emulatorControl = await GetEmulatorControl();
            await emulatorControl.Hide();
        }

        // Holding the position lock keeps the position handler from adding to the queue while it
        // is completed and disposed.
        var positionLockHandle = await _positionLock.WaitAsyncAsDisposable();

        try
        {
            if (_positionsToProcess != null)
            {
                // CompleteAdding lets a consumer blocked on the collection finish. Setting the
                // field to null leaves the next Enable to create a fresh one.
                _positionsToProcess.CompleteAdding();
                _positionsToProcess.Dispose();
                _positionsToProcess = null;
            }

            if (_positionReceiveThreadCancellationToken != null)
            {
                // Signals the worker thread's token while the lock is still held.
                await _positionReceiveThreadCancellationToken.CancelAsync();
            }
        }
        finally
        {
            positionLockHandle.Dispose();
        }

        // Waits up to 3 s for the worker thread. The references are dropped afterward whether or
        // not it ended.
        _positionReceivedThread?.Join(TimeSpan.FromMilliseconds(3000));

        _positionReceiveThreadCancellationToken?.Dispose();
        _positionReceivedThread = null;
        _positionReceiveThreadCancellationToken = null;
    }

    /// <summary>
    /// Same test Disable uses. It never builds the emulator just to answer.
    /// </summary>
    public bool EmulatorEnabled => _lazyEmulation.IsValueCreated && _lazyEmulation.Value is { Value.Item1.IsEnabled: true, };

    public async Task<FloatingGnssEmulatorControl> GetEmulatorControl()
    {
        var (_, emulatorControl) = await _lazyEmulation.WithCancellation(CancellationToken.None);

        return emulatorControl;
    }

    /// <inheritdoc />
    public event EventHandler<AsyncEventArgs>? Disconnected;

    /// <summary>
    /// Created on first access. RegisterProperties reads it, so it exists by the end of the
    /// constructor.
    /// </summary>
    public DevicePropertyGrouping DiagnosticsPositionGroup => _diagnosticsGroup ??= new DevicePropertyGrouping(
        nameof(Position), nameof(Position))
    {
        CategoryDisplayName = Resources.Position, GroupDisplayName = Resources.Current_Location
    };

    /// <summary>
    /// Assigned in RegisterProperties. The null-forgiving initializer only covers the time before
    /// that call.
    /// </summary>
    public DeviceProperty PositionDatasource { get; private set; } = null!;

    public event EventHandler<ValueChangedEventArgs<IGnssDevice?>>? GnssDeviceChanged;

    /// <summary>
    /// Replaces the host's current receiver with one on a new serial data provider. Success is
    /// judged afterward by whether the host has a current receiver.
    /// </summary>
    public async Task Reconnect(string? portName, int baudRate, ReceiverType type = ReceiverType.Auto)
    {
        // Set for the whole attempt so the watchdog ignores a missing device. The finally clears
        // it even when the switch throws.
        _reconnecting = true;
        try
        {
            // The old receiver is disabled before a new provider is created for the port.
            _receiverHost.Current?.Disable();

            // A new serial provider is built on every call from the given port and baud.
            SerialPortGnssDataProvider dataProvider =
                new(new SerialPortProvider(), false) { PortName = portName, BaudRate = baudRate, };

            Logger.LogInformation("Connecting to GNSS on port {0} @ {1} type: {2}", portName, baudRate, type);

            switch (type)
            {
                case ReceiverType.PerformanceNmea:
                    _receiverHost.Connect<SynchronizedNmeaReceiver>(dataProvider);
                    break;

                // Auto registers the three receiver kinds and lets the host detect which one
                // answers on the provider. The other cases connect a fixed kind directly.
                case ReceiverType.Auto:
                    _receiverHost.RegisterReceiver<SynchronizedNmeaReceiver>();
                    _receiverHost.RegisterReceiver<HemisphereReceiver>();
                    _receiverHost.RegisterReceiver<UbloxReceiver>();
                    _receiverHost.DetectReceiverType(dataProvider, true);
                    break;

                case ReceiverType.Hemisphere:
                    _receiverHost.Connect<HemisphereReceiver>(dataProvider);
                    break;

                case ReceiverType.Ublox:
                    _receiverHost.Connect<UbloxReceiver>(dataProvider);
                    break;

                case ReceiverType.NovatelOem6:
                    // NovatelOem6 throws. The finally still logs the failure, and the exception
                    // reaches the caller.
                    throw new NotSupportedException();

                case ReceiverType.Generic:
                    _receiverHost.Connect<NmeaGnssReceiver>(dataProvider);
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
        finally
        {
            _reconnecting = false;

            // A thrown exception still passes through this logging before it propagates.
            if (_receiverHost.Current == null)
            {
                Logger.LogWarning("Failed to connect on {0} @ {1} with type {2}", portName, baudRate, type);
            }
            else
            {
                Logger.LogInformation("Connected to receiver {0} on port {1}", _receiverHost.Current.ReceiverName,
                    portName);
            }
        }
    }

    /// <summary>
    ///     Gets or sets a value indicating whether the timer that requires updates within receive rate is disabled
    /// </summary>
    /// <value>
    ///     <c>true</c> if [disable data timeout]; otherwise, <c>false</c>.
    /// </value>
    public bool DisableDataTimeout
    {
        // The code shown reads this only to log a warning and to suppress the fix type and quality
        // toasts.
        get => GetPropertyValue<bool>();
        set => SetPropertyValue(value);
    }

    public DevicePropertyGrouping SettingsGroup { get; private set; } = null!;

    public DevicePropertyGrouping ConfigurationGroup { get; private set; } = null!;

    /// <inheritdoc />
    public Task Enable(CancellationToken cancellationToken = default)
    {
        // The parameterless form always reconnects the serial receiver unless the emulator is in
        // use.
        return Enable(reconnect: true, cancellationToken);
    }

    Task IGnssModule.Enable() => Enable();

    // The library's device interface has a blocking and a Task form of each; both run the module's own.
    void IGnssDevice.Enable() => Enable().GetAwaiter().GetResult();

    Task IGnssDevice.EnableAsync() => Enable();

    void IGnssDevice.Disable() => Disable().GetAwaiter().GetResult();

    Task IGnssDevice.DisableAsync() => Disable();

    /// <summary>
    /// Keeps a heading near the saved average when a new smoothed heading jumps away from it.
    /// Traced with saved average 10, new heading 100 and difference +90: 45 − 45·((90−45−20)/135) ≈
    /// 36.67, so the result is (100 − 90 + 36.67 + 720) % 360 ≈ 46.67.
    /// </summary>
    private static double CalculateAdjustedHeading(double heading, double averageHeadingDifference)
    {
        // Gets the number of degrees to remove from the true heading value
        const int minAngleIsNoise = 20;
        const int maxAngleDiff = 180;

        // The allowed step shrinks as the jump grows. A 65-degree jump allows 45 degrees, a
        // 90-degree jump about 36.67, and a 180-degree jump about 6.67.
        var headingDifferenceToRemove = HeadingDiffLimit - HeadingDiffLimit *
            ((Math.Abs(averageHeadingDifference) - HeadingDiffLimit - minAngleIsNoise) /
                (maxAngleDiff - HeadingDiffLimit));
        var adjustmentAmount = headingDifferenceToRemove * Math.Sign(averageHeadingDifference);
        // heading minus the difference gives back the saved average. Adding 720 keeps the left
        // side positive, because C# % keeps the sign of the dividend.
        var adjustedHeading = (heading - averageHeadingDifference + adjustmentAmount + 720) % 360;
        return adjustedHeading;
    }

    /// <summary>
    /// Circular mean by averaging unit vectors. For 350 and 10 the cosines average about 0.985 and
    /// the sines cancel, so the result is 0 rather than the arithmetic 180. Results lie between
    /// −180 and 180. An empty list divides zero by zero and gives NaN; the callers shown always
    /// pass at least one value.
    /// </summary>
    public double AverageHeading(List<double> headingsToAverage)
    {
        var averageXComponent = headingsToAverage.Sum(a => Math.Cos((a * Math.PI) / 180)) / headingsToAverage.Count;
        var averageYComponent = headingsToAverage.Sum(a => Math.Sin((a * Math.PI) / 180)) / headingsToAverage.Count;
        // Atan2 returns radians, which are converted back to degrees here.
        var angleOfAverageVector = (Math.Atan2(averageYComponent, averageXComponent) * 180) / Math.PI;

        return angleOfAverageVector;
    }


    /// <inheritdoc />
    public async Task Enable(bool reconnect, CancellationToken cancellationToken = default)
    {
        // Reconnects when asked and not emulating, attaches the host's current receiver, enables
        // it, and then either starts the watchdog or fully disables on failure.
        Logger.LogInformation("Enabling Gnss Module");

        // A new position queue is created on each enable, and the worker thread drains it.
        _positionsToProcess = new BlockingCollection<GnssPosition>();

        // Cleared whether or not this call reconnects, so a later SaveSettingsCore does not
        // reconnect again for the same change.
        if (_reconnectionRequired)
        {
            _reconnectionRequired = false;
        }

        // In emulator mode the device set by UpdateDevice is kept, and no serial reconnect
        // happens.
        if (!UsingEmulator && reconnect)
        {
            await Reconnect(this.PortName, this.BaudRate, ReceiverType);

            // The attach sets GnssDevice, so the assignment that follows leaves the same reference
            // and raises no second change event.
            DetatchGnssDevice();

            await AttachGnssDevice(_receiverHost.Current);
            GnssDevice = _receiverHost.Current;
        }

        // A device that is attached but not enabled, such as a newly attached emulator device, is
        // enabled here.
        if (GnssDevice is { IsEnabled: false })
        {
            await GnssDevice.EnableAsync();
        }

        // The module counts as enabled only when its device says so.
        IsEnabled = GnssDevice?.IsEnabled == true;

        if (!IsEnabled)
        {
            Logger.LogWarning("Failed to enable GNSS module");
            // On failure the module is fully disabled before the error is raised with its fatal
            // flag set.
            await Disable();

            RaiseError(new GnssDeviceErrorEventArgs(new DeviceEnableException("Failed to detect GNSS device"), true));
        }
        else
        {
            // Watchdog starts only after a successful enable. CreateDataTimer does nothing if a
            // timer already exists.
            CreateDataTimer();
        }
    }

    /// <inheritdoc />
    public async Task EnableEmulator(bool createEmulator)
    {
        // Switches the module to emulator mode, shows the control when a UI thread exists,
        // optionally attaches a new emulator-backed device, and then runs the parameterless
        // Enable, which skips the serial reconnect because UsingEmulator is set.
        Logger.LogDebug("Enabling GNSS module Emulator");

        UsingEmulator = true;

        // The control is shown only when a WPF application exists and its dispatcher thread is
        // STA. Without one, the emulator still runs with no control shown.
        if (System.Windows.Application.Current?.Dispatcher.Thread.GetApartmentState() == ApartmentState.STA)
        {
            var emulatorControl = await GetEmulatorControl();
            await emulatorControl.Show();
        }

        if (createEmulator)
        {
            var emulator = await GetEmulator();
            // Each call wraps the shared emulator in a new synchronized NMEA device. UpdateDevice
            // then swaps it in and hooks NTRIP.
            var dataProvider = new SynchronizedNmeaGnssDevice(emulator, _loggerFactory.CreateLogger<SynchronizedNmeaGnssDevice>());
            await UpdateDevice(dataProvider);
        }

        await Enable();
    }

    /// <summary>
    /// Kluge to allow the extraneous key presses in <see cref="MainViewModel"/> to propagate so that the main open, save, etc. can work while the emulator is up.
    /// </summary>
    public event Action<KeyPressArgs, ModifierKeys>? ExtraneousKeyPress;

    //---------------------------------------------------------------------
    /// <summary>Calculates the difference between two headings.</summary>
    /// <param name="h1">First heading to compare.</param>
    /// <param name="h2">Second heading to compare.</param>
    /// <returns>
    ///     A positive value if within 180 degrees of <paramref name="h1" >Second heading</paramref>
    ///     A negative value if greater than 180 degrees.
    /// </returns>
    //---------------------------------------------------------------------
    public double HeadingDiff(double h1, double h2)
    {
        // Returns the signed shortest turn from h1 to h2, within the range −180 to 180 inclusive
        // of 180. It is positive when h2 lies clockwise of h1. With h1 = 350 and h2 = 10:
        // clockwise is 340 and counter-clockwise wraps to 20, so the result is 20. Swapping the
        // two gives −20. Equal headings give 0, and headings 180 apart give +180.
        var diffClockWise = h1 - h2;
        var diffCounterClockWise = h2 - h1;

        if (diffClockWise < 0)
        {
            diffClockWise += 360;
        }

        if (diffCounterClockWise < 0)
        {
            diffCounterClockWise += 360;
        }

        // The smaller of the two wrapped distances is chosen. The clockwise one is negated.
        return diffClockWise < diffCounterClockWise ? -diffClockWise : diffCounterClockWise;
    }

    /// <summary>
    ///     Reconnects the GPS device if the port was closed without notifying
    /// </summary>
    public async Task ReenableSerialDevice()
    {
        // With no enabled device there is nothing to reconnect. The reference is cleared, which is
        // what happens when SaveSettingsCore calls this while disconnected.
        if (GnssDevice is not { IsEnabled: true, })
        {
            GnssDevice = null;
            return;
        }

        // The progress message stays up for the whole attempt and is disposed in the finally even
        // when the work throws.
        var progressMsg = await ProgressMessage.ShowAsync(Resources.Reconnecting);

        try
        {
            await Task.Run(async () =>
            {
                try
                {
                    // A blank port or a baud of zero or less skips the reconnect. The emulator
                    // control is still hidden.
                    if (!string.IsNullOrEmpty(PortName) && BaudRate > 0)
                    {
                        await Reconnect(PortName, BaudRate, ReceiverType);

                        // Attach assigns GnssDevice itself, so unlike Enable no second assignment
                        // follows.
                        DetatchGnssDevice();
                        await AttachGnssDevice(_receiverHost.Current);

                        if (GnssDevice is { IsEnabled: false })
                        {
                            await GnssDevice.EnableAsync();
                        }
                    }

                    // This builds the emulator and its control if they were never created, only to
                    // hide them.
                    var emulatorControl = await GetEmulatorControl();
                    await emulatorControl.Hide();
                }
                catch (Exception ex)
                {
                    // Any failure gives the user a choice. Cancel disables the module and clears
                    // the device. Retry runs this method again. Use Emulator is offered only while
                    // the emulator is already running.
                    var message = string.Format(
                        Resources.Failed_to_re_open_connection_to_port_using__0__and_baud__1_, PortName, BaudRate);
                    Logger.LogError(ex, message);

                    if (EmulatorEnabled)
                    {
                        await UserNotification.ShowError(message, Resources.Invalid_COM_Settings, new[]
                        {
                            NotificationAction.ForAction(async () =>
                            {
                                await Disable();
                                GnssDevice = null;
                            }, Resources.Cancel, true),
                            NotificationAction.ForAction(ReenableSerialDevice, Resources.Retry, true),
                            NotificationAction.ForAction(async () =>
                            {
                                var emulatorControl = await GetEmulatorControl();
                                await emulatorControl.Show();
                            }, Resources.Use_Emulator, true),
                        });
                    }
                    else
                    {
                        await UserNotification.ShowError(message, Resources.Invalid_COM_Settings, new[]
                        {
                            NotificationAction.ForAction(async () =>
                            {
                                await Disable();
                                GnssDevice = null;
                            }, Resources.Cancel, true),
                            NotificationAction.ForAction(ReenableSerialDevice, Resources.Retry, true),
                        });
                    }
                }
            });
        }
        finally
        {
            if (progressMsg != null)
            {
                await progressMsg.DisposeAsync();
            }
        }
    }

    /// <summary>Updates the device used by the plugin.</summary>
    /// <param name="device">The device.</param>
    /// <exception cref="ArgumentNullException"><paramref name="device" /> is <see langword="null" />.</exception>
    public Task UpdateDevice(IGnssDevice device)
    {
        // An equal device is left alone. Otherwise handlers come off the current device and go
        // onto the new one, and the returned task completes once NTRIP is attached.
        if (device is null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        if (device.Equals(GnssDevice))
        {
            return Task.CompletedTask;
        }

        if (GnssDevice != null)
        {
            Logger.LogInformation("Updating GNSS device from {0}:{1} to {2}:{3}", GnssDevice.GetType(),
                GnssDevice.GetHashCode(), device.GetType(), device.GetHashCode());
        }
        else
        {
            Logger.LogInformation("Updating GNSS device to {0}", device);
        }

        DetatchGnssDevice();
        return AttachGnssDevice(device);
    }

    /// <inheritdoc />
    protected override Task DisableDiagnosticsCore()
    {
        // Diagnostics need no extra work in this module, so both core hooks finish at once.
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    protected override Task EnableDiagnosticsCore()
    {
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    protected override async ValueTask RaiseDevicePropertyChanged(DevicePropertyChangedEventArgs e)
    {
        // The base runs first so other listeners see the change before the reconnect flags and
        // toasts below.
        await base.RaiseDevicePropertyChanged(e);

        if (e.Property.Name.Equals(nameof(DisableDataTimeout)))
        {
            if (DisableDataTimeout)
            {
                Logger.LogWarning("Disabling GPS data timeout.");
            }
        }
        else if (e.Property.Name.Equals(nameof(ReceiverType)) && e.OldValue != e.NewValue)
        {
            _reconnectionRequired = true;
        }
        else if (e.Property.Name.Equals(nameof(PortName)) || e.Property.Name.Equals(nameof(BaudRate)))
        {
            _reconnectionRequired = true;
        }

        // Fix toasts are posted only while enabled. The flags above are set in both states.
        if (!IsEnabled)
        {
            return;
        }

        lock (_gate)
        {
            if (e.NewValue != e.OldValue)
            {
                if (e.Property is DeviceProperty ourProperty)
                {
                    // Fix type handling. A new value above NotAvailable and above the old one
                    // counts as better and gets a success toast. Anything else gets a warning
                    // toast, which is remembered. If a better value comes within 300 ms of that
                    // warning, the warning is dismissed and no success toast is posted.
                    if (ourProperty == GetProperty(nameof(FixType)))
                    {
                        var newFixType = e.Property.Formatter.GetValueAsString(e.NewValue, DevicePropertyFormatter.DisplayUnits);

                        Logger.LogInformation("GNSS fix type changed from {0} to {1}", e.OldValue, e.NewValue);
                        if ((FixType) e.NewValue > FixType.NotAvailable && (FixType) e.NewValue > (FixType) e.OldValue)
                        {
                            if (_fixTypeWorsenedMessage != null)
                            {
                                // For example, a warning posted at t and a recovery at t + 200 ms
                                // is under 300, so the warning is dismissed and the method
                                // returns.
                                var timeSinceFixQualityWorse = DateTime.Now - _fixTypeWorsenedMessage.TimeStamp;

                                if (timeSinceFixQualityWorse.TotalMilliseconds < 300)
                                {
                                    _fixTypeWorsenedMessage.Dismiss();
                                    Logger.LogDebug(
                                        "Fix type recovered quickly enough to dismiss notification");
                                    return;
                                }
                            }

                            _fixTypeWorsenedMessage = null;

                            if (!DisableDataTimeout)
                            {
                                ToastNotificationPost.SendSuccess(
                                    string.Format(
                                        Resources.FixTypeChangedFormat, newFixType),
                                    Resources.FixTypeChanged);
                            }
                        }
                        else
                        {
                            if (!DisableDataTimeout)
                            {
                                _fixTypeWorsenedMessage = ToastNotificationPost.SendWarning(
                                    string.Format(
                                        Resources.FixTypeChangedFormat, newFixType),
                                    Resources.FixTypeChanged);
                            }
                        }
                    }
                    else if (ourProperty == GetProperty(nameof(FixQuality)))
                    {
                        // Fix quality handling follows the same pattern with a 250 ms window. The
                        // success path needs a value of at least GPS that is either higher than
                        // before or equal to Simulation. Any other change posts a remembered
                        // warning unless toasts are disabled.
                        var newFixQuality = e.Property.Formatter.GetValueAsString(e.NewValue, DevicePropertyFormatter.DisplayUnits);

                        Logger.LogInformation("GNSS fix quality changed from {0} to {1}", e.OldValue, e.NewValue);

                        var shouldSendError = (FixQuality) e.NewValue > (FixQuality) e.OldValue || (FixQuality) e.NewValue == FixQuality.Simulation;

                        if ((FixQuality) e.NewValue >= FixQuality.GPS && shouldSendError)
                        {
                            if (_fixQualityWorsenedMessage != null)
                            {
                                var timeSinceFixQualityWorse = DateTime.Now - _fixQualityWorsenedMessage.TimeStamp;

                                if (timeSinceFixQualityWorse.TotalMilliseconds < 250)
                                {
                                    _fixQualityWorsenedMessage.Dismiss();
                                    Logger.LogDebug(
                                        "Fix quality recovered quickly enough ({0} ms) to dismiss notification",
                                        timeSinceFixQualityWorse.TotalMilliseconds);
                                    return;
                                }
                            }

                            _fixQualityWorsenedMessage = null;
                            if (!DisableDataTimeout)
                            {
                                ToastNotificationPost.SendSuccess(
                                    string.Format(
                                        Resources.FixQualityChangedFormat, newFixQuality),
                                    Resources.FixQualityChanged);
                            }
                        }
                        else if (!DisableDataTimeout)
                        {
                            _fixQualityWorsenedMessage = ToastNotificationPost.SendWarning(
                                string.Format(
                                    Resources.FixQualityChangedFormat, newFixQuality),
                                Resources.FixQualityChanged);
                        }
                    }
                }
            }
        }
    }

    protected virtual async ValueTask RaiseDisabled()
    {
        // Awaited so that Disable continues only after the Disconnected handlers finish.
        await Disconnected.InvokeAsync(this);
    }

    protected virtual void RaiseError(GnssDeviceErrorEventArgs e)
    {
        Error?.Invoke(this, e);
    }

    protected virtual void RaiseGnssDeviceChanged(ValueChangedEventArgs<IGnssDevice?> e)
    {
        GnssDeviceChanged?.Invoke(this, e);
    }

    protected virtual void RaiseGnssFixQualityChanged(GnssFixQualityChangedEventArgs e)
    {
        GnssFixQualityChanged?.Invoke(this, e);
    }

    protected virtual void RaiseGnssPositionReceived(GnssPositionReceivedEventArgs e)
    {
        GnssPositionReceived?.Invoke(this, e);
    }

    protected virtual void RaiseGnssPositionStatusChanged(GnssPositionStatusChangedEventArgs e)
    {
        GnssPositionStatusChanged?.Invoke(this, e);
    }

    protected virtual void RaiseGnssSatelliteInfoReceived(GnssSatelliteInfoReceivedEventArgs e)
    {
        GnssSatelliteInfoReceived?.Invoke(this, e);
    }

    /// <inheritdoc />
    protected override Task RefreshSettingsCore()
    {
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    protected override async Task SaveSettingsCore()
    {
        // Runs only when port, baud or receiver type changed. If the module is enabled the flag is
        // consumed and the watchdog is told a reconnect is under way. If it is disabled the flag
        // stays set and ReenableSerialDevice just clears the device.
        if (_reconnectionRequired)
        {
            Logger.LogDebug("Settings were changed that require reconnection");

            if (IsEnabled)
            {
                _reconnectionRequired = false;
                _reconnecting = true;
            }

            try
            {
                await ReenableSerialDevice();
            }
            finally
            {
                // Cleared in both cases, even when the reconnect throws.
                _reconnecting = false;
            }
        }
    }

    /// <summary>
    /// A device still attached is detached first so its handlers never run twice. A null device
    /// leaves nothing attached and hooks no NTRIP.
    /// </summary>
    private Task AttachGnssDevice(IGnssDevice? device)
    {
        if (GnssDevice != null)
        {
            Logger.LogWarning("Previous GNSS device was not detached before re-attaching device");
            DetatchGnssDevice();
        }

        if (device is null)
        {
            Logger.LogWarning("Cannot attach to a null GNSS device");
            return Task.CompletedTask;
        }

        GnssDevice = device;

        // These five subscriptions must match the five removals in DetatchGnssDevice.
        GnssDevice.GnssFixQualityChanged += WhenFixQualityChanges;
        GnssDevice.GnssPositionReceived += WhenGnssPositionReceived;
        GnssDevice.Error += WhenGnssErrorOccurs;
        GnssDevice.GnssSatelliteInfoReceived += WhenSatelliteInfoReceived;
        GnssDevice.GnssPositionStatusChanged += WhenGnssPositionStatusChanges;

        // The returned task completes once the NTRIP controller for this device is attached.
        return UpdateNtripReceiver();
    }

    /// <summary>
    /// Measures the receiver's rate from the gap between the previous and current position time
    /// stamps and moves the watchdog to match. It runs before WhenGnssPositionReceived replaces
    /// LastReceived, so LastReceived is still the previous position here.
    /// </summary>
    private void CalculateUpdateRate(GnssPositionReceivedEventArgs e)
    {
        // Equal time stamps, as from a repeated sentence, give no interval and are skipped.
        if (e.Position.TimeStamp == null || LastReceived.TimeStamp == null || e.Position.TimeStamp == LastReceived.TimeStamp)
        {
            return;
        }

        var sleepTime = e.Position.TimeStamp!.Value - LastReceived.TimeStamp!.Value;
        if (sleepTime.TotalMilliseconds < 0)
        {
            Logger.LogError("GPS provided positions backwards in time {0} ms", sleepTime.TotalMilliseconds);
            return;
        }

        lock (_gate)
        {
            if (_dataClock != null)
            {
                // The next watchdog check is due three intervals after this position, while the
                // period stays at 5 s. At 10 Hz a 100 ms gap gives a due time of 300 ms.
                var adjustedInterval = (int)(sleepTime.TotalMilliseconds * 3);
                _dataClock.Change(Math.Abs(adjustedInterval), DefaultDataClockRate);
            }
            else
            {
                CreateDataTimer();
            }
        }

        // A 100 ms gap gives 1 / 0.1 = 10 Hz. The stored rate changes only when it moves by more
        // than 0.001.
        var updateRate = 1.0 / sleepTime.TotalSeconds;
        if (Math.Abs(ReceiverUpdateRate - updateRate) > 0.001)
        {
            Logger.LogInformation(
                "Receiver update rate changed from {0:N1} hz to {1:N1} hz last received position: {2:HH:mm:ss.fff} current: {3:HH:mm:ss.fff}",
                ReceiverUpdateRate, updateRate, LastReceived.TimeStamp, e.Position.TimeStamp);

            ReceiverUpdateRate = updateRate;
        }

        var timeReceived = e.Position.GetElapsedTime().TotalMilliseconds;
        var timeSinceLastReceive = LastReceived.GetElapsedTime().TotalMilliseconds - timeReceived;

        // At 10 Hz the lag warning fires when the position's elapsed time exceeds 100 × 1.99 + 5 =
        // 204 ms for a synchronized NMEA receiver, or 304 ms for any other.
        var factor = GnssDevice is SynchronizedNmeaReceiver ? 1.99 : 2.99;

        if (timeReceived > (sleepTime.TotalMilliseconds * factor) + 5) // add 5 for some slack
        {
            Logger.LogWarning(
                "Position receive time ({0:N1} ms) is lagging behind the update rate ({1:N1} hz) of the receiver",
                timeReceived, ReceiverUpdateRate);
        }

        // At 10 Hz a gap of more than 150 ms between the two positions' elapsed times is logged.
        if (timeSinceLastReceive > sleepTime.TotalMilliseconds * 1.5)
        {
            Logger.LogWarning(
                "It took {0} ms between position receives from {1:HH:mm:ss.fff} to {2:HH:mm:ss.fff}. Expected {3} ms.",
                timeSinceLastReceive, LastReceived.TimeStamp, e.Position.TimeStamp, sleepTime.TotalMilliseconds);
        }
    }

    /// <summary>
    /// Creates the watchdog at most once. Its first tick and every later one come 5 s apart, on the
    /// thread pool.
    /// </summary>
    private void CreateDataTimer()
    {
        lock (_gate)
        {
            if (_dataClock == null)
            {
                _dataClock = new Timer(WhenDataTimerTicks, null, DefaultDataClockRate, DefaultDataClockRate);
            }
            else
            {
                Logger.LogDebug("Data watchdog timer in GNSS module was already created.");
            }
        }
    }

    /// <summary>
    /// The ref parameter lets a rebuilt queue replace the caller's field. At 10 Hz the limit is 40
    /// headings, and at 1 Hz the limit of 4 is raised to the minimum of 8.
    /// </summary>
    private void DequeueExtraStoredHeadings(ref ConcurrentQueue<double> headings)
    {
        // This determines how many headings are stored for averaging, based on update rate.
        var limitOfHeadingsToStore = Math.Max((int)(ReceiverUpdateRate * 4), 8);
        while (headings.Count > limitOfHeadingsToStore)
        {
            if (!headings.TryDequeue(out var _))
            {
                // In the event that TryDequeue fails, rebuild the queue from its first entries
                headings = new ConcurrentQueue<double>(headings.Take(limitOfHeadingsToStore));
            }
        }
    }

    /// <summary>
    /// Removes the five handlers Attach added and then clears the reference, which raises
    /// GnssDeviceChanged if a device was attached.
    /// </summary>
    private void DetatchGnssDevice()
    {
        if (GnssDevice != null)
        {
            GnssDevice.GnssFixQualityChanged -= WhenFixQualityChanges;
            GnssDevice.GnssPositionReceived -= WhenGnssPositionReceived;
            GnssDevice.Error -= WhenGnssErrorOccurs;
            GnssDevice.GnssSatelliteInfoReceived -= WhenSatelliteInfoReceived;
            GnssDevice.GnssPositionStatusChanged -= WhenGnssPositionStatusChanges;
        }

        GnssDevice = null;
    }

    /// <summary>
    /// Picks the emulator's start from the first AB line of the loaded map, or the fixed default
    /// coordinate when there is no map or no line. PointA.Y is passed as latitude and PointA.X as
    /// longitude.
    /// </summary>
    private async Task<GnssPosition> GetEmulatorStartingPosition()
    {
        // If we have AB Lines it makes more sense to start the emulator near them.
        var storageAccess = _serviceProvider.GetService<IMapStorageAccess>();

        if (storageAccess.IsLoaded)
        {
            var gnssAttachment = _serviceProvider.GetService<IGnssAttachment>();

            var abLines = await storageAccess.Storage.TryGetABLines();
            var abLine = abLines.FirstOrDefault();
            if (abLine != null)
            {
                // Lines that run up or down on the left side start 4 along the line in their
                // direction of travel and are then moved across to the right. Lines on the right
                // side are moved to the left. Lines running across start at PointA unchanged.
                switch (abLine.Orientation)
                {
                    case ABLineOrientation.TopLeftToBottomLeft:
                    case ABLineOrientation.BottomLeftToTopLeft:
                    {
                        var emulatorPointA =
                            GeoMath.GetDestinationCoordinate(
                                new GnssPosition(abLine.PointA.Y, abLine.PointA.X, 0),
                                abLine.Orientation == ABLineOrientation.TopLeftToBottomLeft
                                    ? abLine.TopToBottomBearing
                                    : abLine.BottomToTopBearing,
                                4f);

                        // Move the emulator one worth of swaths to the swath we are heading perpendicular to

                        return GeoMath.GetDestinationCoordinate(
                            emulatorPointA,
                            abLine.LeftToRightBearing,
                            (await storageAccess.Storage.GetMapInfo()).PlotWidth * gnssAttachment.TotalObservers / 200);
                    }

                    case ABLineOrientation.BottomLeftToBottomRight:
                    case ABLineOrientation.TopLeftToTopRight:
                    case ABLineOrientation.TopRightToTopLeft:
                    case ABLineOrientation.BottomRightToBottomLeft:
                    {
                        return new GnssPosition(abLine.PointA.Y, abLine.PointA.X, 0);
                    }

                    case ABLineOrientation.BottomRightToTopRight:
                    case ABLineOrientation.TopRightToBottomRight:
                        var emulatorPointB =
                            GeoMath.GetDestinationCoordinate(
                                new GnssPosition(abLine.PointA.Y, abLine.PointA.X, 0),
                                abLine.Orientation == ABLineOrientation.TopRightToBottomRight
                                    ? abLine.TopToBottomBearing
                                    : abLine.BottomToTopBearing,
                                4f);

                        // Move the emulator one worth of swaths to the swath we are heading perpendicular to

                        return GeoMath.GetDestinationCoordinate(
                            emulatorPointB,
                            abLine.RightToLeftBearing,
                            (await storageAccess.Storage.GetMapInfo()).PlotWidth * gnssAttachment.TotalObservers / 200);

                    default:
                        // An orientation outside the cases listed throws.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        return new GnssPosition(41.751367107190437, -111.81187848673219, altitude: 2000);
    }

    /// <summary>
    ///     Gets the <see cref="GnssErrorSourceSettings" /> for the specified fix quality
    /// </summary>
    /// <param name="fixQuality">The fix quality.</param>
    /// <returns>GnssErrorSourceSettings.</returns>
    private GnssErrorSourceSettings GetErrorSettings(FixQuality fixQuality)
    {

        // With no settings the defaults are assigned to the property itself, so later calls and
        // saved settings see them.
        ErrorSourceSettings ??= GnssModuleSettings.Defaults.ErrorSettings;

        // The first entry with a matching key and a non-null value wins. If none matches, the
        // fixed error terms below are used.
        foreach (var setting in ErrorSourceSettings)
        {
            if (setting.Key == fixQuality && setting.Value != null)
            {
                return setting.Value;
            }
        }

        return new GnssErrorSourceSettings
        {
            IonosphericEffect = 2, EphemerisErrors = 0, SatelliteClockErrors = 0, MultipathDistortion = 1,
            TroposphericEffects = 0.2, ReceiverNoise = 1,
        };
    }

    private void OnCurrentReceiverChanged(object? sender, EventArgs e)
    {
        Logger.LogInformation("Receiver type changed to {0}:{1}", _receiverHost.Current,
            _receiverHost.Current?.GetHashCode());
    }

    /// <summary>
    /// An async void event handler. A map that is not loaded, or has the same name as the last one
    /// handled, is ignored.
    /// </summary>
    private async void OnActiveMapActiveMapChanged(object? sender, AsyncEventArgs e)
    {
        if (!_mapProjectManager.MapAccess.IsLoaded || _mapProjectManager.MapAccess.MapContext.Name == _lastMap)
        {
            return;
        }

        await e.HandleAsync(async () =>
        {
            // Update the emulator to the new map
            if (_lazyEmulation.IsValueCreated)
            {
                // The emulator is reset only if it was already built. Otherwise it picks up the
                // new map when first requested.
                var (emulator, _) = await _lazyEmulation.WithCancellation(CancellationToken.None);
                var startingPosition = await GetEmulatorStartingPosition();
                await emulator.Reset(startingPosition);
            }

            // The name is recorded even when there is no emulator, so repeated events for this map
            // are ignored.
            _lastMap = _mapProjectManager.MapAccess.MapContext.Name;
        });
    }

    /// <summary>
    /// Registers every device property under its nameof, the key that the string-based setters in
    /// this module use. Each is placed in the position, accuracy, settings or configuration group.
    /// Position is the data source, and most position-derived values are declared as dependencies
    /// of it.
    /// </summary>
    private void RegisterProperties()
    {
        // Refactored so that the fix quality types are all diagnostic information.
        var positionDiagnosticGroup = DiagnosticsPositionGroup;
        var accuracyGroup = new DevicePropertyGrouping(nameof(Position), "Accuracy")
        {
            CategoryDisplayName = Resources.Position, GroupDisplayName = Resources.Accuracy,
        };

        SettingsGroup = new DevicePropertyGrouping("settings", "settings")
        {
            CategoryDisplayName = Resources.Settings, GroupDisplayName = Resources.GNSS_Settings,
        };

        ConfigurationGroup = new DevicePropertyGrouping(Resources.GnssAttachment, Resources.GnssAttachment, DetectableProperty.RecognizedByPropertyNameOnly)
        {
            CategoryDisplayName = Resources.Configuration, GroupDisplayName = Resources.GNSS_Configurations,
        };

        // Kept as PositionDatasource so that the properties below can declare themselves dependent
        // on it.
        PositionDatasource = RegisterProperty<GnssPosition>(
                nameof(Position),
                new DevicePropertyMetadata(Resources.Position, Resources.The_current_position_reported_by_the_GNSS_Module),
                new DevicePropertyValueMetadata(new GnssPositionFormatter()))
            .AsDataSource();

        RegisterProperty<FixType>(
                nameof(FixType),
                new DevicePropertyMetadata(Resources.Fix_Type, Resources.The_current_fix_type),
                new DevicePropertyValueMetadata(new FixTypePropertyFormatter()))
            .AsDiagnostic(positionDiagnosticGroup);

        RegisterProperty<FixQuality>(
                nameof(FixQuality),
                new DevicePropertyMetadata(Resources.Fix_Quality, Resources.The_current_fix_quality),
                new DevicePropertyValueMetadata(new FixQualityPropertyFormatter()))
            .AsDiagnostic(positionDiagnosticGroup);

        RegisterProperty<double>(
                nameof(ReceiverUpdateRate),
                new DevicePropertyMetadata(Resources.Receiver_Update_Rate),
                new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(-100, double.MaxValue, 1),
                    new DecimalValueFormatter(1, 1),
                    new DevicePropertyUnits(Unit.Hertz)))
            .AsDiagnostic(positionDiagnosticGroup);

        RegisterProperty<double>(
                nameof(Speed),
                new DevicePropertyMetadata(Resources.Speed,
                    Resources.The_current_speed_reported_by_the_GNSS_Module),
                new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(double.MinValue, double.MaxValue, 4),
                    new DecimalValueFormatter(5, 2), new DevicePropertyUnits(Unit.MetersPerSecond,
                        Unit.KilometersPerHour, Unit.MilesPerHour)))
            .AsDiagnostic(positionDiagnosticGroup)
            .AsDependency(PositionDatasource);

        // Latitude and longitude are limited to ±90 and ±180 with nine decimals, while heading and
        // threshold heading accept −360 to 360.
        RegisterProperty<double>(
                nameof(Latitude),
                new DevicePropertyMetadata(Resources.Latitude, Resources.The_current_latitude),
                new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(-90, 90, 9),
                    new DecimalValueFormatter(10, 9)))
            .AsDiagnostic(positionDiagnosticGroup)
            .AsDependency(PositionDatasource);

        RegisterProperty<double>(
                nameof(Longitude),
                new DevicePropertyMetadata(Resources.Longitude, Resources.The_current_longitude),
                new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(-180, 180, 9),
                    new DecimalValueFormatter(10, 9)))
            .AsDiagnostic(positionDiagnosticGroup)
            .AsDependency(PositionDatasource);

        RegisterProperty<double>(
                nameof(Heading),
                new DevicePropertyMetadata(Resources.Heading, Resources.The_current_heading_reported_by_the_GNSS_MOdule),
                new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(-360, 360, 4),
                    new DecimalValueFormatter(4, 1), new DevicePropertyUnits(GnssUnit.Degrees)))
            .AsDiagnostic(positionDiagnosticGroup)
            .AsDependency(PositionDatasource);

        RegisterProperty<double>(
                nameof(ThresholdHeading),
                new DevicePropertyMetadata(Resources.Threshold_Heading,
                    Resources.ThresholdHeadingPropertyDescription),
                new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(-360, 360, 4),
                    new DecimalValueFormatter(4, 1), new DevicePropertyUnits(GnssUnit.Degrees)))
            .AsDiagnostic(positionDiagnosticGroup)
            .AsDependency(PositionDatasource);

        RegisterProperty<double>(
                nameof(Altitude),
                new DevicePropertyMetadata(Resources.Altitude, Resources.The_current_altitude),
                new DevicePropertyValueMetadata(
                    new DecimalPropertyValueValidator(double.MinValue, double.MaxValue, 5),
                    new DecimalValueFormatter(10, 3), new DevicePropertyUnits(Unit.Meter,
                        Unit.Meter,
                        Unit.Feet)))
            .AsDiagnostic(positionDiagnosticGroup)
            .AsDependency(PositionDatasource);

        RegisterProperty<double>(
                nameof(EstimatedHorizontalError),
                new DevicePropertyMetadata(Resources.EHE, Resources.The_estimated_horizontal_error),
                new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(double.MinValue, double.MaxValue,
                        3),
                    new DecimalValueFormatter(4, 2), new DevicePropertyUnits(Unit.Meter,
                        Unit.Meter,
                        Unit.Feet)))
            .AsDiagnostic(accuracyGroup)
            .AsDependency(PositionDatasource);

        // The three dilution values are limited to 0 to 99. The handler writes 0 when a position
        // lacks any of them.
        RegisterProperty<double>(
                nameof(HorizontalDilution),
                new DevicePropertyMetadata(Resources.HDOP, Resources.The_horizontal_dilution),
                new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(0, 99, 3),
                    new DecimalValueFormatter(4, 2)))
            .AsDiagnostic(accuracyGroup);

        RegisterProperty<double>(
                nameof(VerticalDilution),
                new DevicePropertyMetadata(Resources.VDOP, Resources.The_vertical_dilution),
                new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(0, 99, 3),
                    new DecimalValueFormatter(4, 2)))
            .AsDiagnostic(accuracyGroup);

        RegisterProperty<double>(
                nameof(PositionalDilution),
                new DevicePropertyMetadata(Resources.PDOP, Resources.The_positional_dilution),
                new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(0, 99, 3),
                    new DecimalValueFormatter(4, 2)))
            .AsDiagnostic(accuracyGroup);

        RegisterProperty<int>(
                nameof(SatellitesInFix),
                new DevicePropertyMetadata(Resources.Satellites_In_Fix, Resources.The_total_satellites_in_fix),
                new DevicePropertyValueMetadata(new NumericPropertyValueValidator(0, 300),
                    new NumericValueFormatter()))
            .AsDiagnostic(positionDiagnosticGroup);

        RegisterProperty<double>(
                nameof(ErrorSigma),
                new DevicePropertyMetadata(Resources.Error_Sigma, true),
                new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(0, 6, 4),
                    new DecimalValueFormatter(5, 2)))
            .AsDiagnostic(accuracyGroup);

        // This has no group, so it is neither a setting nor a diagnostic in any group.
        RegisterProperty<bool>(
            nameof(DisableDataTimeout),
            new DevicePropertyMetadata(Resources.Disable_Data_Monitor,
                Resources.Disables_the_timer_that_requires_GPS_data_to_be_received_within_the_update_interval__This_disables_the_fix_quality_notifications),
            new DevicePropertyValueMetadata(new YesNoBooleanFormatter()));


        //The main communications configuration settings
        RegisterProperty<string>(
                nameof(PortName),
                new DevicePropertyMetadata(Resources.Port_Name, Resources.The_serial_port_to_use_for_the_NMEA_data),
                new DevicePropertyValueMetadata(new PortPickList()))
            .AsSetting(SettingsGroup)
            .AsDiagnostic(ConfigurationGroup);

        RegisterProperty<int>(
                nameof(BaudRate),
                new DevicePropertyMetadata(Resources.Baud_Rate,
                    Resources.The_baud_rate_to_use_for_the_serial_port),
                new DevicePropertyValueMetadata(new BaudRatePickList()))
            .AsSetting(SettingsGroup);

        // PerformanceNmea is the registered default, so a fresh configuration connects as a
        // synchronized NMEA receiver.
        RegisterProperty<ReceiverType>(
                nameof(ReceiverType),
                new DevicePropertyMetadata(Resources.Receiver_Type, Resources.The_type_of_GNSS_receiver_to_connect_as_so_that_configuration_is_automatic__Use__Generic__if_receiver_is_not_available_or_automatic_configuration_is_not_desired_),
                new DevicePropertyValueMetadata(new ReceiverTypePickList()), ReceiverType.PerformanceNmea)
            .AsSetting(SettingsGroup);
    }

    private async Task ResetEmulator(NmeaEmulator emulator)
    {
        var position = await GetEmulatorStartingPosition();
        await emulator.Reset(position);
    }

    /// <summary>
    /// Adds the new heading, averages every queued heading, and only then drops entries older than
    /// 400 ms before the new time stamp. The returned average therefore still includes the entries
    /// being dropped. A null time stamp makes the comparisons false, so nothing is pruned.
    /// </summary>
    private double SoftenHeading(double heading, GnssPosition newPosition)
    {
        _headingsForSoftening.Enqueue(
            new Tuple<double, DateTime?>(heading, newPosition.TimeStamp));

        var averageHeading =
            AverageHeading(
                _headingsForSoftening.Select(x => x.Item1)
                    .ToList());

        var threshold = newPosition.TimeStamp - new TimeSpan(0, 0, 0, 0, 400);

        // The loop ends when the queue is empty, because FirstOrDefault then yields null.
        while (_headingsForSoftening.FirstOrDefault() != null && _headingsForSoftening.FirstOrDefault()!.Item2 < threshold)
        {
            if (!_headingsForSoftening.TryDequeue(out _))
            {
                _headingsForSoftening = new ConcurrentQueue<Tuple<double, DateTime?>>();
            }
        }

        return averageHeading;
    }

    /// <summary>
    /// Turns a raw heading into ThresholdHeading. Slow or stationary positions are dropped, the
    /// heading is smoothed, it is compared with the saved average and limited, it is saved, and a
    /// run of large deviations resets the history.
    /// </summary>
    private void SolidifyThresholdHeadingThenSetWithCoerce(double heading, GnssPosition newPosition,
        GnssPosition lastReceivedPosition)
    {
        // Missing speed or 0.5 mph or less falls back to a distance test. Over one second the
        // threshold is 0.5 / 3600 ≈ 0.000139 miles. A missing time makes the comparison false, so
        // the method returns.
        if (newPosition.Speed is not { MilesPerHour: > SpeedThresholdMilesPerHour, })
        {
            var distanceTravelled = newPosition.DistanceTo(lastReceivedPosition ?? newPosition)
                .Miles;
            var timeTravelledInHours =
                (newPosition.ReceiveTime - (lastReceivedPosition?.ReceiveTime ??
                                            lastReceivedPosition?.TimeStamp ?? default(DateTime)))?.TotalHours;
            var distanceThreshold = SpeedThresholdMilesPerHour * timeTravelledInHours;
            if (!(distanceTravelled > distanceThreshold))
            {
                // If vehicle is not travelling faster than the speed threshold, return without changing "Heading" property
                return;
            }
        }

        var averageHeading = SoftenHeading(heading, newPosition);
        // Until more than three headings are saved the difference is 0, so the plain smoothed
        // heading is used.
        var headingDifference = _savedHeadings.Count > 3
            ? HeadingDiff(
                AverageHeading(
                    _savedHeadings
                        .ToList()),
                averageHeading)
            : 0;
        var absoluteHeadingDifference =
            Math.Abs(
                headingDifference);
        var newHeading = absoluteHeadingDifference > HeadingDiffLimit
            ? CalculateAdjustedHeading(
                averageHeading,
                headingDifference)
            : averageHeading; // our normal heading
        // The adjusted value is what is saved, so later averages follow the limited headings
        // rather than the raw ones.
        _savedHeadings.Enqueue(
            newHeading);
        DequeueExtraStoredHeadings(
            ref _savedHeadings);

        // The emulated RMC sentence should flip between 235.8 and 235.8-180 = 55.8
        if (absoluteHeadingDifference > 60)
        {
            // this code helps with emulated inconsistency. Heading towards B.
            _ignoredHeadingTimeStamp.Enqueue(newPosition.TimeStamp);

            Logger.LogDebug("Original Heading: {0}, Adjsuted Heading: {1}", averageHeading, newHeading);
            var threshold = newPosition.TimeStamp - new TimeSpan(0, 0, 0, 0, 4000);

            // On an empty queue FirstOrDefault yields null, the comparison is false, and the loop
            // ends.
            while (_ignoredHeadingTimeStamp.FirstOrDefault() < threshold)
            {
                if (!_ignoredHeadingTimeStamp.TryDequeue(out _))
                {
                    _ignoredHeadingTimeStamp =
                        new ConcurrentQueue<DateTime?>();
                }
            }

            if (_ignoredHeadingTimeStamp.Count * 2 >= _savedHeadings.Count)
            {
                // If we are ignoring headings for more than half the heading saved time, reset and ignore algorithm.
                _savedHeadings = new ConcurrentQueue<double>();
                _ignoredHeadingTimeStamp = new ConcurrentQueue<DateTime?>();
                Logger.LogInformation("Using ignored headings because there are more of them than there should be, maybe we are going in another direction?");
                newHeading = averageHeading;
            }
        }

        Logger.LogDebug("Setting {0} to {1}", nameof(ThresholdHeading), newHeading);
        // Only ThresholdHeading is set here. The caller has already set Heading to the raw value.
        TrySetPropertyValueWithCoerce(nameof(ThresholdHeading), newHeading);
    }


    /// <summary>
    /// Only NMEA devices get an NTRIP controller. When a device is both a receiver and an NMEA
    /// device, the NMEA device's data provider replaces the receiver's.
    /// </summary>
    private async Task UpdateNtripReceiver()
    {
        if (GnssDevice == null)
        {
            return;
        }

        IGnssDataProvider? dataProvider = null;

        if (GnssDevice is INmeaGnssDevice { } nmeaDevice)
        {
            if (GnssDevice is IGnssReceiver { } receiver)
            {
                dataProvider = receiver.DataProvider;
            }

            if (GnssDevice is INmeaGnssDevice standardDevice)
            {
                dataProvider = standardDevice.DataProvider;
            }

            if (dataProvider != null)
            {
                NtripController controller = new(nmeaDevice, dataProvider, _socketProvider, _loggerFactory.CreateLogger<NtripController>());

                await NtripManager.AttachController(controller);
            }
        }
    }

    /// <summary>
    /// Runs on the timer's thread. A missing device, or a disabled one, disables the module unless
    /// a reconnect is under way. Otherwise stale data marks the rate zero and the fix invalid.
    /// </summary>
    private void WhenDataTimerTicks(object? state)
    {
        if (GnssDevice == null || (GnssDevice.Status == GnssPositionStatus.Disabled && !GnssDevice.IsEnabled))
        {
            Logger.LogError("GNSS module was disabled when data timeout occurred");

            if (_reconnecting)
            {
                Logger.LogWarning("Data timeout occurred during a reconnection process.  Ignoring timeout while reconnecting");
                return;
            }

            Logger.LogWarning("Disabling GNSS module due to data timeout");
            // Disable is started without awaiting because the timer callback is synchronous.
            Task.Run(async () => await Disable()).SafeFireAndForget();
            GnssDevice = null;

            return;
        }

        var lastReceived = LastReceived;

        double maxSecondsBetweenPositionReceives;
        // At 5 Hz the limit is 1 / 5 + 0.5 = 0.7 s. After a timeout has set the rate to 0, the 5 s
        // fallback applies until CalculateUpdateRate measures a rate again.
        if (ReceiverUpdateRate > 0)
        {
            maxSecondsBetweenPositionReceives = (1 / ReceiverUpdateRate) + 0.5;
        }
        else
        {
            maxSecondsBetweenPositionReceives = 5; // Default to 5 seconds if something isn't right.
        }

        // if it time to receive another position has elapsed and we have yet to receive any
        if (lastReceived == null || lastReceived.GetElapsedTime().TotalSeconds > maxSecondsBetweenPositionReceives)
        {
            // These go through the property setters, so GnssFixQualityChanged is raised when the
            // getters report a different value.
            ReceiverUpdateRate = 0;
            FixQuality = FixQuality.Invalid;
            FixType = FixType.Unknown;

            Logger.LogWarning(
                "Failed to receive GNSS data in the expected time. {0:N1} ms since last receive.  Expected interval: {1:N1} ms",
                lastReceived?.GetElapsedTime().TotalMilliseconds.ToString(CultureInfo.InvariantCulture) ?? "Unknown",
                maxSecondsBetweenPositionReceives * 1000);
        }
    }

    /// <summary>
    /// SetPropertyValue is used instead of the property setters, so the device's event is forwarded
    /// exactly once rather than once per changed field.
    /// </summary>
    private void WhenFixQualityChanges(object? sender, GnssFixQualityChangedEventArgs e)
    {
        SetPropertyValue(nameof(FixType), e.FixType);
        SetPropertyValue(nameof(FixQuality), e.FixQuality);
        RaiseGnssFixQualityChanged(e);
    }

    /// <summary>
    /// Fatal errors are logged and toasted, with repeats of the last fatal message left untoasted.
    /// Non-fatal ones are only logged as warnings. Every event is forwarded, even one with no
    /// exception.
    /// </summary>
    private void WhenGnssErrorOccurs(object? sender, GnssDeviceErrorEventArgs e)
    {
        if (e.Exception != null)
        {
            if (e.Fatal)
            {
                Logger.LogError(e.Exception, e.Exception.Message);

                if (_lastErrorMessage != e.Exception.Message)
                {
                    ToastNotificationPost.SendError(e.Exception.Message, Resources.GNSS_Module_Failure);
                }

                _lastErrorMessage = e.Exception.Message;
            }
            else
            {
                Logger.LogWarning(e.Exception, e.Exception.Message);
            }
        }

        RaiseError(e);
    }

    /// <summary>
    /// Order matters. The update rate is measured against the previous LastReceived before it is
    /// replaced, and the properties are written before the position is queued for the worker
    /// thread.
    /// </summary>
    private void WhenGnssPositionReceived(object? sender, GnssPositionReceivedEventArgs e)
    {
        // RMC seems to send some position infomational messages that seem to have empty data
        if (e.Position == null || GnssDevice == null)
        {
            return;
        }

        if (LastReceived != null && LastReceived.TimeStamp != null && e.Position.TimeStamp != null)
        {
            CalculateUpdateRate(e);
        }
        else
        {
            // A position without time stamps cannot give a rate, so the watchdog is pushed back to
            // the full 5 s.
            lock (_gate)
            {
                if (_dataClock != null)
                {
                    _dataClock.Change(DefaultDataClockRate, DefaultDataClockRate);
                }
                else
                {
                    CreateDataTimer();
                }
            }
        }

        var hasUpdatedPosition = false;

        // Latitude and Longitude return NaN while the device has no position. A comparison with
        // NaN is false, so those tests fall through to the later ones.
        if (Math.Abs(e.Position.Latitude - Latitude) > double.Epsilon)
        {
            hasUpdatedPosition = true;
        }
        else if (Math.Abs(e.Position.Longitude - Longitude) > double.Epsilon)
        {
            hasUpdatedPosition = true;
        }
        else if (e.Position.Speed.HasValue && Math.Abs(e.Position.Speed.Value.MetersPerSecond - Speed) > double.Epsilon)
        {
            hasUpdatedPosition = true;
        }
        else if (e.Position.TrueHeading.HasValue && Math.Abs(e.Position.TrueHeading.Value - Heading) > double.Epsilon)
        {
            hasUpdatedPosition = true;
        }
        else if (LastReceived == null || LastReceived.TimeStamp != e.Position.TimeStamp)
        {
            hasUpdatedPosition = true;
        }

        // A position without a time stamp never replaces LastReceived.
        if (e.Position.TimeStamp != null)
        {
            LastReceived = e.Position;
        }

        TrySetPropertyValueWithCoerce(nameof(Latitude), e.Position.Latitude);
        TrySetPropertyValueWithCoerce(nameof(Longitude), e.Position.Longitude);
        TrySetPropertyValueWithCoerce(nameof(Altitude), e.Position.SeaLevelAltitude);
        TrySetPropertyValueWithCoerce(nameof(FixQuality), e.Position.FixQuality);

        if (e.Position.Speed.HasValue)
        {
            TrySetPropertyValueWithCoerce(nameof(Speed), e.Position.Speed.Value.MetersPerSecond);
        }

        if (e.Position.TrueHeading.HasValue)
        {
            // % keeps the sign, so 370 becomes 10 while −10 stays −10. The validator accepts −360
            // to 360.
            var heading = e.Position.TrueHeading.Value % 360;
            TrySetPropertyValueWithCoerce(nameof(Heading), heading);

            this.SolidifyThresholdHeadingThenSetWithCoerce(heading, e.Position, LastReceived!);
        }

        if (e.Position.Accuracy != null)
        {
            // Estimated errors are calculated only when all three dilution values are present,
            // using the error settings for this position's fix quality and ErrorSigma.
            if (e.Position.Accuracy is { HorizontalDilution: not null, VerticalDilution: not null, PositionalDilution: not null, })
            {
                TrySetPropertyValueWithCoerce(nameof(HorizontalDilution), e.Position.Accuracy.HorizontalDilution.Value);
                TrySetPropertyValueWithCoerce(nameof(VerticalDilution), e.Position.Accuracy.VerticalDilution.Value);
                TrySetPropertyValueWithCoerce(nameof(PositionalDilution), e.Position.Accuracy.PositionalDilution.Value);

                e.Position.Accuracy.CalculateEstimatedErrors(GetErrorSettings(e.Position.FixQuality), ErrorSigma);
            }
            else
            {
                TrySetPropertyValueWithCoerce(nameof(HorizontalDilution), 0d);
                TrySetPropertyValueWithCoerce(nameof(VerticalDilution), 0d);
                TrySetPropertyValueWithCoerce(nameof(PositionalDilution), 0d);
            }

            if (e.Position.Accuracy.EstimatedHorizontalError.HasValue)
            {
                TrySetPropertyValueWithCoerce(nameof(EstimatedHorizontalError),
                    e.Position.Accuracy.EstimatedHorizontalError.Value);
            }
            else
            {
                TrySetPropertyValueWithCoerce(nameof(EstimatedHorizontalError), 0d);
            }
        }

        TrySetPropertyValueWithCoerce(nameof(SatellitesInFix), e.Position.SatellitesInFix);
        TrySetPropertyValueWithCoerce(nameof(Position), e.Position);

        // Only enqueue the position if we are enabled, the position has changed, and the position is not null.
        if (IsEnabled && hasUpdatedPosition && e.Position != null)
        {
            try
            {
                // A blocking wait, since this handler is synchronous. It pairs with the
                // asynchronous wait in Disable.
                _positionLock.Wait();
                _positionsToProcess!.Add(e.Position);

                // Start the thread if not running
                if (_positionReceivedThread == null)
                {
                    _positionReceivedThread = new Thread(ProcessPositionProc)
                    {
                        Name = "GNSS",
                        Priority = ThreadPriority.Highest,
                        IsBackground = true,
                    };

                    _positionReceivedThread.Start();
                    _positionReceiveThreadCancellationToken = new CancellationTokenSource();
                }
            }
            finally
            {
                _positionLock.Release();
            }
        }

        // The device's own fix type is applied last, after the property writes above.
        var fixType = _gnssDevice?.FixType ?? FixType.Unknown;

        TrySetPropertyValueWithCoerce(nameof(FixType), fixType);
    }

    private void WhenGnssPositionStatusChanges(object? sender, GnssPositionStatusChangedEventArgs e)
    {
        RaiseGnssPositionStatusChanged(e);
    }

    /// <summary>
    /// The satellite count is tracked and logged only when debug logging is on, though the entry is
    /// written at information level. The event is forwarded in every case.
    /// </summary>
    private void WhenSatelliteInfoReceived(object? sender, GnssSatelliteInfoReceivedEventArgs e)
    {
        if (Logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug))
        {
            var cnt = e.GnssSatelliteInfo.Satellites.Count;
            if (_satellitesInView != cnt)
            {
                _satellitesInView = cnt;
                Logger.LogInformation("Received sattelite info {0}", cnt);
            }
        }

        RaiseGnssSatelliteInfoReceived(e);
    }
    #endregion
}
