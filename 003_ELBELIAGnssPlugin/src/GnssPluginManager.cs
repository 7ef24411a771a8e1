/*
 * Turns raw GNSS module positions into offset equipment positions and receiver health diagnostics.
 * The constructor subscribes to the module's position event and starts a watchdog timer. Each
 * accepted position updates rolling rate, speed, clock-offset and delay averages, pushes the timer
 * back, applies width, length and observer offsets with a heading from the previous position,
 * publishes the offset coordinates and raises OffsetPositionReceived, then becomes the previous
 * position. The timer fires only after DataFrequencyTimeout seconds without data, zeroing the rate
 * and warning at most once a minute. Settings load from a Settings folder seeded from plugin
 * defaults and save back with NTRIP and migration sections. Function keys and Ctrl+arrows drive
 * the NMEA emulator in background tasks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.Properties;
using DorneBex.Core.IO;
using SELVEREN.Common.Units;
using SELVEREN.Common.Core.Units;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using GARRINIX.Units;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;
using Timer = System.Threading.Timer;

namespace ELBELIA.Gnss.Plugin;

public class GnssPluginManager : DeviceModule, IStackedPlotInfoProvider
{
    #region Fields

    /// <summary>
    /// Last 10 speeds, taken from positions whose timestamp differs from the previous one. Every
    /// access, including the AverageSpeed getter, locks on this queue itself.
    /// </summary>
    private readonly Queue<Speed> _averageSpeed = new();
    /// <summary>
    /// Last 10 instantaneous update rates in Hz. The data timer clears this queue when positions
    /// stop, so AverageUpdateRate drops to 0 instead of holding stale readings.
    /// </summary>
    private readonly Queue<double> _averageUpdate = new();
    private readonly PluginConfiguration _configuration;
    /// <summary>
    /// Last 20 latencies in milliseconds (receive time minus position timestamp), used only when
    /// the GNSS device is not a SynchronizedNmeaReceiver.
    /// </summary>
    private readonly Queue<double> _clockOffsets = new();
    /// <summary>
    /// Watchdog timer. Every accepted position and every ResetDataTimeout call push its next tick a
    /// full DataFrequencyTimeout away, so WhenDataTimerTicks runs only after that long without
    /// data.
    /// </summary>
    private readonly Timer _dataTimer;
    /// <summary>
    /// Last 15 delay estimates in milliseconds from CalculateLatency's steady-driving check; it is
    /// filled only while diagnostics are enabled.
    /// </summary>
    private readonly Queue<double> _estimatedCommunicationDelays = new();
    private readonly ILoggerFactory _loggerFactory;
    private readonly IGnssPlugin _plugin;
    private DeviceProperty _centerWidthOffsetProperty;
    /// <summary>
    /// Time of the last diagnostic log. Its default of DateTime.MinValue lets the first position
    /// log immediately.
    /// </summary>
    DateTime _lastLog;
    /// <summary>
    /// Time of the last accepted position or timeout reset, used to say how long data has been
    /// missing.
    /// </summary>
    DateTime _lastReceivedTime = DateTime.Now;
    /// <summary>
    /// Time of the last timeout report. MinValue makes the first timer tick report at once; later
    /// ticks report at most once a minute.
    /// </summary>
    DateTime _lastReport = DateTime.MinValue;
    DeviceProperty _lengthOffsetProperty;
    /// <summary>
    /// Last accepted raw position, before offsets. It supplies the heading for ApplyOffset, the
    /// interval for the update rate and the comparison in CalculateLatency. It is null until the
    /// first position arrives.
    /// </summary>
    GnssPosition _previousPosition = null;
    DeviceProperty _widthOffsetProperty;

    #endregion

    #region Constructors

    public GnssPluginManager(PluginConfiguration configuration,
        IGnssModule gnssModule,
        IGnssPlugin plugin,
        ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        // Set before the timer below is created, because the timer's first due time and period are
        // read from it. Later changes take effect only at the next Change call in ResetDataTimeout
        // or WhenPositionReceived.
        DataFrequencyTimeout = 5.0D;

        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

        GnssModule = gnssModule ?? throw new ArgumentNullException(nameof(gnssModule));
        // Detached in DisposeAsyncCore; OnCollectionEnableChange re-attaches it.
        GnssModule.GnssPositionReceived += WhenPositionReceived;

        _plugin = plugin ?? throw new ArgumentNullException(nameof(plugin));
        // GnssModule and _plugin are assigned before RegisterProperties, which reads the module's
        // property groups and checks the plugin's type.
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        // Add our plugin properties
        RegisterProperties();

        // First tick after DataFrequencyTimeout seconds (5 here), then every period.
        // WhenPositionReceived keeps moving the tick, so ticks only happen during a data gap.
        _dataTimer = new Timer(WhenDataTimerTicks,
            null,
            TimeSpan.FromSeconds(DataFrequencyTimeout),
            TimeSpan.FromSeconds(DataFrequencyTimeout));
    }

    #endregion

    #region Properties

    /// <summary>
    /// Distance between the two interpolated positions from CalculateLatency's last steady-driving
    /// check.
    /// </summary>
    public GeoDistance AdjustmentError
    {
        get => GetPropertyValue(() => AdjustmentError);
        set => SetPropertyValue(nameof(AdjustmentError), value);
    }

    public double AlleyLength
    {
        get => GetPropertyValue(() => AlleyLength);
        set => SetPropertyValue(nameof(AlleyLength), value);
    }

    public IDeviceProperty AlleyLengthProperty => GetProperty(nameof(AlleyLength));
    public string AlleyLengthPropertyName => nameof(AlleyLength);

    /// <summary>
    ///     The average offset in milliseconds of the GNSS clock and communication to this computer
    /// </summary>
    public double AverageClockOffset
    {
        get => GetPropertyValue(() => AverageClockOffset);
        set => SetPropertyValue(nameof(AverageClockOffset), value);
    }

    /// <summary>
    ///     The average speed from the last 10 GNSS positions
    /// </summary>
    public Speed AverageSpeed
    {
        get
        {
            lock (_averageSpeed)
            {
                // Averages in metres per second and wraps the result back into a Speed; an empty
                // queue gives default(Speed).
                return _averageSpeed.Count == 0 ? default : new Speed(_averageSpeed.Average(s => s.MetersPerSecond));
            }
        }
    }

    /// <summary>
    ///     The average update rate from the last 10 readings
    /// </summary>
    public double AverageUpdateRate
    {
        get
        {
            lock (_averageUpdate)
            {
                // Returns 0 when there are no readings, including right after a data timeout
                // clears the queue.
                return _averageUpdate.Count == 0 ? 0 : _averageUpdate.Average();
            }
        }
    }

    public double CenterWidthOffset
    {
        get => GetPropertyValue(() => CenterWidthOffset);
        set => SetPropertyValue(() => CenterWidthOffset, value);
    }

    public IDeviceProperty CenterWidthOffsetProperty => _centerWidthOffsetProperty;

    /// <summary>
    /// Registered as a property only when the plugin is a GnssNoteTakingDevice.
    /// </summary>
    public int CommunicationDelay
    {
        get => GetPropertyValue(() => CommunicationDelay);
        set => SetPropertyValue(() => CommunicationDelay, value);
    }

    public static string CommunicationDelayPropertyName => nameof(CommunicationDelay);

    /// <summary>
    ///     The Timeout before flagging TimedOut, in seconds
    /// </summary>
    public double DataFrequencyTimeout { get; set; }

    public override IDescriptionProvider DescriptionProvider => null;

    public override string DisplayName => "GNSS Plugin Manager";

    /// <summary>
    ///     Estimated communication delays from the GNSS receiver to this computer, in milliseconds.
    ///     It incorporates performance of the GNSS receiver, Bluetooth, and device drivers.
    /// </summary>
    public double EstimatedCommunicationDelay
    {
        get => GetPropertyValue(() => EstimatedCommunicationDelay);
        set => SetPropertyValue(nameof(EstimatedCommunicationDelay), value);
    }

    protected IGnssModule GnssModule { get; }

    /// <summary>
    /// Set by LoadSettings when a stored GNSSPluginManager section carries a WidthOffset other than
    /// the text "0".
    /// </summary>
    public bool HasConfiguredLegacyOffset { get; set; }

    public override string ImagePath => "Satellite";

    /// <summary>
    /// The getter always reports true, so only the GNSS module's own IsEnabled gates
    /// WhenDataTimerTicks. The setter still forwards to the base.
    /// </summary>
    public override bool IsEnabled
    {
        get => true;
        protected set => base.IsEnabled = value;
    }

    /// <summary>
    ///     Offsetting data
    ///     This length is used when determining the position of equipment being driven
    ///     If the Equipment Width is 10, and the Left Right Offset is -5 most of the equipment should be
    ///     to the left of the position. Remember, driving down the middle, the left edge of
    ///     the equipment is at position -5 (assuming we are putting the G device at 0). We would then
    ///     use the heading to continue to width measurement from the lefthand side of the equipment
    /// </summary>
    public double LengthOffset
    {
        get => GetPropertyValue(() => LengthOffset);
        set => SetPropertyValue(nameof(LengthOffset), value);
    }

    public IDeviceProperty LengthOffsetProperty => _lengthOffsetProperty;
    public string LengthOffsetPropertyName => nameof(LengthOffset);
    public override string ModuleName => "GNSSPluginManager";

    public double OffsetLatitude
    {
        get => GetPropertyValue(() => OffsetLatitude);
        set => SetPropertyValue(nameof(OffsetLatitude), value);
    }

    /// <summary>
    /// Handle returned by the OffsetLatitude registration in RegisterProperties.
    /// </summary>
    public IDeviceProperty OffsetLatitudeDatasource { get; private set; }

    public double OffsetLongitude
    {
        get => GetPropertyValue(() => OffsetLongitude);
        set => SetPropertyValue(nameof(OffsetLongitude), value);
    }

    public IDeviceProperty OffsetLongitudeDatasource { get; private set; }

    /// <summary>
    /// Turned on when a settings file contains an OffsetMigrationPerformed section, or when no
    /// settings file is found. StoreSettings writes that section back while the flag is true.
    /// </summary>
    public bool OffsetMigrationPerformed
    {
        get => GetPropertyValue(() => OffsetMigrationPerformed);
        set => SetPropertyValue(() => OffsetMigrationPerformed, value);
    }

    public double PlotLength
    {
        get => GetPropertyValue(() => PlotLength);
        set => SetPropertyValue(nameof(PlotLength), value);
    }

    public IDeviceProperty PlotLengthProperty => GetProperty(nameof(PlotLength));
    public string PlotLengthPropertyName => nameof(PlotLength);

    public double PlotWidth
    {
        get => GetPropertyValue(() => PlotWidth);
        set => SetPropertyValue(nameof(PlotWidth), value);
    }

    public string PlotWidthPropertyName => nameof(PlotWidth);

    /// <summary>
    ///     Update Rate from current information provided by the GNSS receiver positions.
    /// </summary>
    public double UpdateRate
    {
        get => GetPropertyValue(() => UpdateRate);
        set => SetPropertyValue(nameof(UpdateRate), value);
    }

    /// <summary>
    /// Moves the user's centre offset toward the negative side by half the span of all observer
    /// plots. Example: CenterWidthOffset 0, 3 observers and PlotWidth 1.5 give 0 - 3 × 1.5 / 2 =
    /// -2.25.
    /// </summary>
    public double WidthOffset => CenterWidthOffset - _plugin.TotalObservers * PlotWidth / 2.0;
    public IDeviceProperty WidthOffsetProperty => _widthOffsetProperty;
    public string WidthOffsetPropertyName => nameof(WidthOffset);

    public bool HasStackedPlots
    {
        get => GetPropertyValue(() => HasStackedPlots);
        set => SetPropertyValue(nameof(HasStackedPlots), value);
    }

    /// <summary>
    ///     Number of plots per stack
    /// </summary>
    public int PlotsPerStack
    {
        get => GetPropertyValue(() => PlotsPerStack);
        set => SetPropertyValue(nameof(PlotsPerStack), value);
    }

    public double StackAlleyLength
    {
        get => GetPropertyValue(() => StackAlleyLength);
        set => SetPropertyValue(nameof(StackAlleyLength), value);
    }

    #endregion

    #region Methods And Functions

    /// <summary>
    /// Uses the last accepted raw position for the heading. During WhenPositionReceived, that is
    /// still the position before the current one.
    /// </summary>
    public GnssPosition ApplyOffset(GnssPosition currentPosition, int observer = 1)
    {
        return ApplyOffset(currentPosition, _previousPosition, observer);
    }

    /// <summary>
    /// Takes the heading fallback from the GNSS module's ThresholdHeading.
    /// </summary>
    public GnssPosition ApplyOffset(GnssPosition position, GnssPosition previousPosition, int observer = 1)
    {
        return ApplyOffset(position,
            previousPosition,
            observer,
            GnssModule.ThresholdHeading);
    }

    /// <summary>
    /// Core of the heading-deriving overloads. The heading is overrideHeading when one is given.
    /// Otherwise it is FieldObserver's heading from the two positions, and when that has no value,
    /// thresholdHeading itself is used.
    /// </summary>
    public GnssPosition ApplyOffset(GnssPosition position,
        GnssPosition previousPosition,
        int observer,
        double thresholdHeading,
        double? overrideHeading = null)
    {
        // The units come from the registered properties' metadata, so both numbers carry whatever
        // default unit those properties were registered with.
        var width = new UnitValue(WidthOffset, WidthOffsetProperty.DevicePropertyUnits.DefaultUnit);
        var length = new UnitValue(LengthOffset, LengthOffsetProperty.DevicePropertyUnits.DefaultUnit);

        // Observer 1 gets no extra sideways shift; later observers shift by whole plot widths (see
        // GetObserverOffset).
        var gpsLeftRightOffset = GetObserverOffset(observer);
        // Update the current plugin position by applying appropriate P program offsets
        return GnssAttachment.ApplyOffset(position,
            width,
            length,
            gpsLeftRightOffset,
            overrideHeading ??
            FieldObserver.GetHeading(position, previousPosition, thresholdHeading).GetValueOrDefault(thresholdHeading));
    }

    /// <summary>
    /// Skips heading derivation entirely. A call with an int second argument binds to the
    /// (position, observer) overload instead, by C# overload resolution, so pass a double to reach
    /// this one.
    /// </summary>
    public GnssPosition ApplyOffset(GnssPosition currentPosition, double heading, int observer = 1)
    {
        return GnssAttachment.ApplyOffset(currentPosition,
            new UnitValue(WidthOffset, WidthOffsetProperty.DevicePropertyUnits.DefaultUnit),
            new UnitValue(LengthOffset, LengthOffsetProperty.DevicePropertyUnits.DefaultUnit),
            GetObserverOffset(observer),
            heading);
    }

    /// <summary>
    /// Keys are handled in two passes. First comes the F-key chain, where F9 and F5 return early
    /// and the other keys fall through. Then a Ctrl check can move the emulator. All emulator work
    /// is queued on background tasks and never awaited.
    /// </summary>
    public void HandleKeyPress(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifierKeys)
    {
        #region F9 - output note - F5 - flag point - F1/F2 - emulator on/off - F3 - reset emulator - F4 - fix quality - F11/F12 - slower/faster

        if (key == System.Windows.Input.Key.F9)
        {
            // F9 opens a note prompt; after the prompt is hidden, a non-blank note is written to
            // the log.
            var m = new SimpleNoteMessage();
            m.AfterHidden(m =>
            {
                if (!string.IsNullOrWhiteSpace(m.Note))
                {
                    Logger.LogInformation("NOTE: {Note}", m.Note);
                }
            });
            // The prompt is shown without awaiting, so the key handler returns immediately.
            m.Show().SafeFireAndForget();
            return;
        }
        else if (key == System.Windows.Input.Key.F5)
        {
            // Logs a marker line for locating this moment in the logs and confirms it with a
            // toast.
            Logger.LogInformation("NOTE: F5 pressed  !----- LOG FLAG POINT -----!");
            ToastNotificationPost.SendSuccess(Resources.Log_flagged, Resources.Log_flagged);
            return;
        }
        else if (key == System.Windows.Input.Key.F1)
        {
            ToastNotificationPost.Send(Resources.Enabling_emulator,
                Resources.F1_Key,
                NotificationSeverity.Success);
            // Enables the emulator, then shows its floating control. The two are queued as
            // separate tasks, so their completion order is not fixed.
            Run(emulator => { emulator.Enable(); return Task.CompletedTask; });
            RunControl(control => control.Show());
        }
        else if (key == System.Windows.Input.Key.F2)
        {
            ToastNotificationPost.Send(Resources.Disabling_emulator,
                Resources.F2_Key,
                NotificationSeverity.Success);
            // Hides the control before disabling the emulator; as with F1, the two tasks run
            // independently.
            RunControl(control => control.Hide());
            Run(emulator => { emulator.Disable(); return Task.CompletedTask; });
        }
        else if (key == System.Windows.Input.Key.F3)
        {
            // The reset is delegated to the GNSS module and not awaited.
            GnssModule.ResetEmulator().SafeFireAndForget();
        }
        else if (key == System.Windows.Input.Key.F4)
        {
            // Toggle Fix Quality
            Task action(NmeaEmulator emulator)
            {
                // Cycles Invalid → GPS → DGPS → PPS → RTKFloat → RTK → Invalid; the emulator starts
                // at DGPS. Any other quality throws, and Run lets that fault go unobserved.
                emulator.EmulatedFixQuality = emulator.EmulatedFixQuality switch
                {
                    FixQuality.Invalid => FixQuality.GPS,
                    FixQuality.GPS => FixQuality.DGPS,
                    FixQuality.DGPS => FixQuality.PPS,
                    FixQuality.PPS => FixQuality.RTKFloat,
                    FixQuality.RTK => FixQuality.Invalid,
                    FixQuality.RTKFloat => FixQuality.RTK,
                    _ => throw new ArgumentOutOfRangeException()
                };
                return Task.CompletedTask;
            }

            // The fix-quality switch runs on a background task through Run, and only when an
            // emulator exists.
            Run(action);
        }
        else if (key == System.Windows.Input.Key.F11)
        {
            // Decrease Speed
            Task action(NmeaEmulator emulator)
            {
                // Navigators whose speed can't be changed are left alone.
                if (emulator?.Navigator is ISpeedChangeableNavigatorEmulator nav)
                {
                    // Steps down by 0.5 in the display unit, converted to metres per second. That
                    // unit is mph when display units are Imperial and km/h for any other setting,
                    // so the step is about 0.224 m/s or 0.139 m/s.
                    nav.Speed -= new UnitValue(0.5,
                            DevicePropertyFormatter.DisplayUnits switch
                            {
                                Units.Imperial => Unit.MilesPerHour,
                                _ => Unit.KilometersPerHour
                            })
                        .ConvertTo(Unit.MetersPerSecond)
                        .ToDouble();
                }

                return Task.CompletedTask;
            }

            Run(action);
        }
        else if (key == System.Windows.Input.Key.F12)
        {
            // Increase Speed
            Task action(NmeaEmulator emulator)
            {
                if (emulator?.Navigator is ISpeedChangeableNavigatorEmulator nav)
                {
                    // Same step as F11, in the other direction.
                    nav.Speed += new UnitValue(0.5,
                            DevicePropertyFormatter.DisplayUnits switch
                            {
                                Units.Imperial => Unit.MilesPerHour,
                                _ => Unit.KilometersPerHour
                            })
                        .ConvertTo(Unit.MetersPerSecond)
                        .ToDouble();
                }

                return Task.CompletedTask;
            }

            Run(action);
        }

        #endregion

        // Runs after the F-key chain for any key that didn't return early. Ctrl with a non-arrow
        // key still queues a task, but that task leaves the position unchanged.
        if (modifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Control))
        {
            Run(MoveEmulator);
        }

        return;

        // Arrow keys move the emulated position 1.5 m along a compass bearing: Up 0°, Right 90°,
        // Down 180° and Left 270°. Any other key keeps the current position.
        Task MoveEmulator(NmeaEmulator emulator)
        {
            emulator.Position = key switch
            {
                System.Windows.Input.Key.Up =>
                    // 1.5 meters
                    GeoMath.GetDestinationCoordinate(emulator.Position, 0, 1.5),
                System.Windows.Input.Key.Down =>
                    // 1.5 meters
                    GeoMath.GetDestinationCoordinate(emulator.Position, 180, 1.5),
                System.Windows.Input.Key.Left =>
                    // 1.5 meters
                    GeoMath.GetDestinationCoordinate(emulator.Position, 270, 1.5),
                System.Windows.Input.Key.Right =>
                    // 1.5 meters
                    GeoMath.GetDestinationCoordinate(emulator.Position, 90, 1.5),
                _ => emulator.Position
            };
            return Task.CompletedTask;
        }

        // Shared helper. It fetches the emulator on a thread-pool task, does nothing when the
        // module returns none, and hands any exception to SafeFireAndForget rather than to the
        // caller.
        void Run(Func<NmeaEmulator, Task> action)
        {
            Task.Run(async () =>
            {
                var emulator = await GnssModule.GetEmulator();
                if (emulator != null)
                {
                    await action(emulator);
                }
            }).SafeFireAndForget();
        }

        // Same pattern as Run, applied to the floating emulator control.
        void RunControl(Func<FloatingGnssEmulatorControl, Task> action)
        {
            Task.Run(async () =>
            {
                var control = await GnssModule.GetEmulatorControl();
                if (control != null)
                {
                    await action(control);
                }
            }).SafeFireAndForget();
        }
    }

    /// <summary>
    ///     Migrates settings from an old settings file to be used with the plugin
    /// </summary>
    /// <param name="plugin">The plugin to migrate</param>
    /// <param name="settingsFile">The file to find the old settings in</param>
    public void LoadSettings(IGnssPlugin plugin, FilePath settingsFile)
    {
        // Deserialises the file and applies the stored values to the plugin before the extra
        // sections are read.
        var settings = DeviceSettings.Deserialize(settingsFile, _loggerFactory.CreateLogger<DeviceSettings>());
        settings.LoadSettings(plugin);
        // NTRIP settings go to the module's NTRIP manager and are skipped when there is no
        // manager.
        if (settings.StoredSettings.ContainsKey("NTRIP"))
        {
            var settingsList = settings.StoredSettings["NTRIP"];
            plugin.GnssModule.NtripManager?.LoadSettings(settingsList);
        }

        if (settings.StoredSettings.ContainsKey("GNSSPluginManager"))
        {
            var gpsSettings = settings.StoredSettings["GNSSPluginManager"];
            // The comparison is on the stored text, so only an exact "0" counts as no legacy
            // offset.
            if (gpsSettings.Any(s => s.Name == nameof(WidthOffset) && s.Value != "0"))
            {
                HasConfiguredLegacyOffset = true;
            }
        }

        // Only the section's presence matters; its content is not read.
        if (settings.StoredSettings.ContainsKey(nameof(OffsetMigrationPerformed)))
        {
            OffsetMigrationPerformed = true;
        }
    }

    public bool LoadSettings(IGnssPlugin plugin, string settingsFileName)
    {
        var configuration = plugin.Configuration;
        // Resolves the path with the plugin's own configuration roots. A default file is copied
        // from the plugin root when the configuration root has none.
        var settingsFile = GetOrCreateConfigPath("Settings",
            settingsFileName,
            configuration.ConfigurationRoot,
            configuration.PluginRoot);

        // A null or empty path means neither location had the file.
        if (!string.IsNullOrEmpty(settingsFile))
        {
            LoadSettings(plugin, new FilePath(settingsFile));
            return true;
        }

        // With no settings file, the migration flag is set just as if a migrated file had been
        // loaded.
        OffsetMigrationPerformed = true;
        Logger.LogWarning("Failed to find a settings file to load settings from.");
        return false;
    }

    public event EventHandler<GnssPositionReceivedEventArgs> OffsetPositionReceived;

    public void OnCollectionEnableChange(CollectionEnabledChangedArgs e)
    {
        // Only a change to disabled re-subscribes; enabling does nothing here.
        if (e.NewValue)
        {
            return;
        }

        Logger.LogDebug("Resubscribing to position received");
        // Removing before adding leaves exactly one subscription, whether or not the handler was
        // attached, so repeated calls never double the position processing.
        GnssModule.GnssPositionReceived -= WhenPositionReceived;
        GnssModule.GnssPositionReceived += WhenPositionReceived;
    }

    /// <summary>
    ///     Reset the data timeout count to force a full interval period before the TimedOut property
    ///     is set to false
    /// </summary>
    public void ResetDataTimeout()
    {
        // Moves the next tick a full period away and restarts the elapsed time that the no-data
        // warning reports.
        _dataTimer.Change(TimeSpan.FromSeconds(DataFrequencyTimeout), TimeSpan.FromSeconds(DataFrequencyTimeout));
        _lastReceivedTime = DateTime.Now;
    }

    /// <summary>
    ///     Set current driving plot width used to calculate GNSS adjustments
    /// </summary>
    /// <param name="selectedMapDimensions">map dimensions</param>
    public void SetCurrentPlotDimensions(PlotDimension selectedMapDimensions)
    {
        // The map gives dimensions in metres; each value is converted to its property's default
        // unit before assignment.
        var plotWidthProperty = GetProperty(() => PlotWidth);
        var plotLengthProperty = PlotLengthProperty;
        var alleyLengthProperty = AlleyLengthProperty;

        var plotWidth = UnitConverter.ConvertValue(selectedMapDimensions.Width,
            Unit.Meter,
            plotWidthProperty.DevicePropertyUnits.DefaultUnit);
        var plotLength = UnitConverter.ConvertValue(selectedMapDimensions.Length,
            Unit.Meter,
            plotLengthProperty.DevicePropertyUnits.DefaultUnit);
        var alleyLength = UnitConverter.ConvertValue(selectedMapDimensions.AlleyLength,
            Unit.Meter,
            alleyLengthProperty.DevicePropertyUnits.DefaultUnit);

        // Values are assigned in the order width, length, alley. A validation failure stops at
        // that property: earlier properties keep their new values and later ones keep their old
        // ones. For example, a negative length keeps the new width but the previous length and
        // alley length.
        try
        {
            PlotWidth = plotWidth;
            PlotLength = plotLength;
            AlleyLength = alleyLength;
        }
        catch (PropertyValueValidationException e)
        {
            Logger.LogError(e,
                "Failed to set plot dimensions to PlotLength: {PlotLength}, AlleyLength: {AlleyLength}, PlotWidth: {PlotWidth}",
                plotLength,
                alleyLength,
                plotWidth);
            // The user is also notified, because the map's dimensions were rejected.
            UserNotificationPost.SendError(Resources.Map_has_invalid_plot_dimensions, Resources.Failed_to_load_map_info);
        }
    }

    public void StoreSettings(IGnssPlugin gnssPlugin, string filename)
    {
        Logger.LogInformation("Storing saved settings");
        // Collects the plugin's current values. The NTRIP and migration sections added next use
        // the same keys that LoadSettings looks for.
        var settings = DeviceSettings.GetSettings(gnssPlugin, _loggerFactory.CreateLogger<DeviceSettings>());
        var ntripSettings = gnssPlugin.GnssModule.NtripManager?.GetSettings();
        if (ntripSettings != null)
        {
            settings.StoredSettings.Add("NTRIP", ntripSettings.ToList());
        }

        // Pairs with LoadSettings, which sets OffsetMigrationPerformed whenever this section
        // exists.
        if (OffsetMigrationPerformed)
        {
            settings.StoredSettings.Add(nameof(OffsetMigrationPerformed),
                [new Setting(nameof(OffsetMigrationPerformed), "true")]);
        }

        // Writes under this manager's own configuration root, not the root of the plugin passed
        // in.
        var configDirectory = Path.Combine(_configuration.ConfigurationRoot, "Settings");
        if (!Directory.Exists(configDirectory))
        {
            Logger.LogInformation("Config directory '{Directory}' did not exist previously", configDirectory);
            Directory.CreateDirectory(configDirectory);
        }

        var settingsFilePath = Path.Combine(configDirectory, filename);
        // Any existing file is deleted first, so the saved file replaces it rather than merging
        // with it.
        if (File.Exists(settingsFilePath))
        {
            File.Delete(settingsFilePath);
        }

        DeviceSettings.Serialize(settingsFilePath, settings);
    }

    /// <summary>
    ///     Gets the left/right offset for an observer
    /// </summary>
    /// <param name="observer">observer offset</param>
    /// <returns></returns>
    protected internal virtual UnitValue GetObserverOffset(int observer)
    {
        // Observer 1, and any number below it, gets 0; observer n gets (n - 1) plot widths.
        // Example: PlotWidth 1.5 and observer 3 give 1.5 × 2 = 3.0.
        double gpsLeftRightOffset = 0;
        if (observer > 1)
        {
            gpsLeftRightOffset = PlotWidth * (observer - 1);
        }

        // Tagged with the default unit of the PlotWidth map unit, the same units WidthOffset is
        // registered with.
        return new UnitValue(gpsLeftRightOffset, MapUnits.PlotWidth.DefaultUnit);
    }

    protected override Task DisableDiagnosticsCore()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// The base is disposed first, then the position handler is detached, then the timer is
    /// disposed. DisposeAsync on a Timer waits for a running callback to finish.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore()
    {
        await base.DisposeAsyncCore();
        GnssModule.GnssPositionReceived -= WhenPositionReceived;
        await _dataTimer.DisposeAsync();
    }

    protected override Task EnableDiagnosticsCore()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Overridable hook through which every offset position is published.
    /// </summary>
    protected virtual void RaiseOffsetPositionReceived(GnssPositionReceivedEventArgs e)
    {
        OffsetPositionReceived?.Invoke(this, e);
    }

    protected override Task RefreshSettingsCore()
    {
        return Task.CompletedTask;
    }

    protected override Task SaveSettingsCore()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Looks in configRoot/configDirectoryName first. If that folder is missing it is created and
    /// the file check is skipped, since a new folder holds no file.
    /// </summary>
    internal string GetOrCreateConfigPath(string configDirectoryName,
        string filename,
        string configRoot,
        string pluginRoot)
    {
        var configDirectory = Path.Combine(configRoot, configDirectoryName);
        var configFile = Path.Combine(configDirectory, filename);
        if (!Directory.Exists(configDirectory))
        {
            Directory.CreateDirectory(configDirectory);
        }
        else if (File.Exists(configFile))
        {
            return configFile;
        }

        // Fallback location: the same subfolder under pluginRoot, created if it is missing.
        var pluginDirectory = Path.Combine(pluginRoot, configDirectoryName);
        if (!Directory.Exists(pluginDirectory))
        {
            Directory.CreateDirectory(pluginDirectory);
        }

        var defaultFile = Path.Combine(pluginDirectory, filename);
        if (File.Exists(defaultFile))
        {
            Logger.LogInformation("Copying default file {FileName} to config directory", filename);
            if (!Directory.Exists(configDirectory))
            {
                Directory.CreateDirectory(configDirectory);
            }

            // Copies the default into the config folder and returns the path of that copy, so
            // later loads find it there directly.
            File.Copy(defaultFile, configFile);
            return configFile;
        }

        // Null tells LoadSettings that the file exists in neither place.
        Logger.LogWarning("No default file found that matched the filename {FileName}", filename);
        return null;
    }

    /// <summary>
    ///     Calculates the latency for this computer, used when trying to determine position for observers
    /// </summary>
    private void CalculateLatency(GnssPositionReceivedEventArgs e)
    {
        var currentPosition = e.Position;
        // A position without a timestamp contributes nothing to the clock offset or the delay
        // estimate.
        if (currentPosition.TimeStamp == null)
        {
            return;
        }

        // Falls back to the current UTC time when the position has no receive time.
        var receiveTime = currentPosition.ReceiveTime ?? DateTime.UtcNow;
        var latency = receiveTime - currentPosition.TimeStamp.Value;

        // A synchronized receiver supplies its own average. Convert.ToInt32 rounds it to a whole
        // millisecond, with ties going to even, so 12.5 becomes 12.
        if (GnssModule.GnssDevice is SynchronizedNmeaReceiver syncDevice)
        {
            SetPropertyValue(() => AverageClockOffset, Convert.ToInt32(syncDevice.SynchronizedNmea.AverageClockOffset));
        }
        else
        {
            // Otherwise a rolling window of the last 20 latencies is kept and their mean is
            // published.
            lock (_clockOffsets)
            {
                _clockOffsets.Enqueue(latency.TotalMilliseconds);
                if (_clockOffsets.Count > 20)
                {
                    _clockOffsets.Dequeue();
                }

                SetPropertyValue(() => AverageClockOffset, _clockOffsets.Average());
            }
        }

        // The delay estimate below runs only when diagnostics are enabled.
        if (!IsDiagnosticsEnabled)
        {
            return;
        }

        // Requires steady driving. Both positions must have a speed and a heading, and the speed
        // change between them must be under 0.04 m/s. The current speed must be above 0.5 mph,
        // which also keeps the divisor below non-zero.
        if (_previousPosition != null &&
            _previousPosition.Speed.HasValue &&
            currentPosition.Speed.HasValue &&
            currentPosition.Speed.Value.MilesPerHour > 0.50 &&
            currentPosition.TrueHeading.HasValue &&
            _previousPosition.TrueHeading.HasValue &&
            Math.Abs(_previousPosition.Speed.Value.MetersPerSecond - currentPosition.Speed.Value.MetersPerSecond) <
            0.04)
        {
            // The two headings must also differ by less than 1 degree.
            if (Math.Abs(_previousPosition.TrueHeading.Value - currentPosition.TrueHeading.Value) < 1)
            {
                var firstPosition = currentPosition.GetInterpolatedPosition(GnssModule.ThresholdHeading);
                var secondPosition = _previousPosition.GetInterpolatedPosition(GnssModule.ThresholdHeading);
                // The distance between the two interpolated positions becomes AdjustmentError.
                AdjustmentError = GeoMath.GetDistance(firstPosition, secondPosition);
                // Converts that distance into the time needed to cover it at the current speed.
                // Example: 0.1 m at 2 m/s gives 0.1 × 0.5 × 1000 = 50 ms.
                double msErrorRate = AdjustmentError.Meters *
                                     (1 / currentPosition.Speed.Value.MetersPerSecond) *
                                     1000;
                // The last 15 estimates are kept, and the published delay is their mean.
                _estimatedCommunicationDelays.Enqueue(msErrorRate);
                if (_estimatedCommunicationDelays.Count > 15)
                {
                    _estimatedCommunicationDelays.Dequeue();
                }

                EstimatedCommunicationDelay = _estimatedCommunicationDelays.Average();
            }
        }
    }

    /// <summary>
    /// Registers each property with its validator, formatter and units, and places it in the
    /// diagnostics group, the editable configuration group, the settings group or as a data source.
    /// The validator ranges bound accepted values; for example, plot sizes and alley lengths can't
    /// go below 0.
    /// </summary>
    private void RegisterProperties()
    {
        var editable = GnssModule.ConfigurationGroup;
        var diagnostics = GnssModule.DiagnosticsPositionGroup;

        // Effective update rate, limited to 0–500 Hz and shown only in the diagnostics group.
        RegisterProperty<double>(() => UpdateRate,
                new DevicePropertyMetadata(Resources.Effective_Update_Rate),
                new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(0, 500, 2),
                    new DecimalValueFormatter(4, 1),
                    new DevicePropertyUnits(Unit.Hertz)))
            .AsDiagnostic(diagnostics);

        RegisterProperty<double>(() => AverageClockOffset,
                new DevicePropertyMetadata(Resources.Average_Clock_Offset),
                new DevicePropertyValueMetadata(
                    new DecimalPropertyValueValidator(double.MinValue, double.MaxValue, 1),
                    new DecimalValueFormatter(4, 1),
                    new DevicePropertyUnits(Unit.Milliseconds)))
            .AsDiagnostic(diagnostics);

        // The offset coordinates are published as data sources, bounded to valid latitude and
        // longitude ranges with 9 decimals.
        OffsetLatitudeDatasource = RegisterProperty<double>(() => OffsetLatitude,
                new DevicePropertyMetadata(Resources.Offset_Latitude,
                    Resources.The_latitude_after_applying_offsets),
                new DevicePropertyValueMetadata(
                    new DecimalPropertyValueValidator(-90, 90, 9),
                    new DecimalValueFormatter(12, 9) { UseSignificantFigures = false }))
            .AsDataSource()
            .AsDiagnostic(diagnostics);

        OffsetLongitudeDatasource = RegisterProperty<double>(() => OffsetLongitude,
                new DevicePropertyMetadata(Resources.Offset_Longitude,
                    Resources.The_longitude_after_applying_offsets),
                new DevicePropertyValueMetadata(
                    new DecimalPropertyValueValidator(-180, 180, 9),
                    new DecimalValueFormatter(12, 9) { UseSignificantFigures = false }))
            .AsDataSource()
            .AsDiagnostic(diagnostics);

        // The legacy width offset joins no group; its value is the derived WidthOffset.
        _widthOffsetProperty = RegisterProperty<double>(() => WidthOffset,
            new DevicePropertyMetadata("Legacy Width Offset"),
            new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(double.MinValue, double.MaxValue, 9),
                new DecimalValueFormatter(5, 3, 5, 2),
                MapUnits.PlotWidth));

        // The left/right and front/back offsets are stored as settings in the module's settings
        // group and are editable in the configuration group. AsDependency ties each of them to the
        // offset longitude data source.
        _centerWidthOffsetProperty = RegisterProperty<double>(() => CenterWidthOffset,
                new DevicePropertyMetadata(Resources.Left_Right_Offset,
                    Resources.LeftRightOffsetDescription),
                new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(double.MinValue, double.MaxValue, 9),
                    new DecimalValueFormatter(5, 3, 5, 2),
                    MapUnits.PlotWidth))
            .AsSetting(GnssModule.SettingsGroup)
            .AsDiagnostic(editable)
            .AsDependency((DeviceProperty)OffsetLongitudeDatasource);

        _lengthOffsetProperty = RegisterProperty<double>(() => LengthOffset,
                new DevicePropertyMetadata(Resources.Front_Back_Offset,
                    Resources.The_length_between_the_GNSS_receiver_s_antenna_and_the_back_side_of_the_working_equipment___Distances_forward_are_positive_and_distances_backward_are_negative__Perpendicular_to_the_Left_Right_Offset),
                new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(double.MinValue, double.MaxValue, 9),
                    new DecimalValueFormatter(5, 3, 5, 2),
                    MapUnits.PlotLength))
            .AsSetting(GnssModule.SettingsGroup)
            .AsDiagnostic(editable)
            .AsDependency((DeviceProperty)OffsetLongitudeDatasource);

        // Plot width is also tied to that data source, since it feeds WidthOffset and the observer
        // offsets. Plot length and alley length are not tied to it.
        RegisterProperty<double>(() => PlotWidth,
                new DevicePropertyMetadata(Resources.Plot_Width,
                    Resources.The_width_of_the_plot___Used_to_calculate_plot_offsets_when_multiple_observers_exist_),
                new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(0, double.MaxValue, 4),
                    new DecimalValueFormatter(5, 3, 5, 2),
                    MapUnits.PlotWidth))
            .AsDiagnostic(editable)
            .AsDependency((DeviceProperty)OffsetLongitudeDatasource);

        RegisterProperty<double>(() => PlotLength,
                new DevicePropertyMetadata(Resources.Plot_Length,
                    Resources
                        .The_length_of_the_plot___Used_when_collection_type_is_either_Auto_Plot_Length_or_Auto_Alley_Stop_),
                new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(0, double.MaxValue, 4),
                    new DecimalValueFormatter(5, 3, 5, 2),
                    MapUnits.PlotLength))
            .AsDiagnostic(editable);
        RegisterProperty<double>(() => AlleyLength,
                new DevicePropertyMetadata(Resources.Alley_Length,
                    Resources
                        .The_length_of_the_alley___Used_when_collection_type_is_either_Auto_Plot_Length_or_Auto_Alley_Stop),
                new DevicePropertyValueMetadata(
                    new DecimalPropertyValueValidator(0, 65535, 9),
                    new DecimalValueFormatter(3, 3, 3, 2),
                    MapUnits.AlleyLength))
            .AsDiagnostic(editable);

        RegisterProperty<GeoDistance>(() => AdjustmentError,
                new DevicePropertyMetadata(Resources.Adjustment_Error, true),
                new DevicePropertyValueMetadata(new GeoDistanceValueFormatter()))
            .AsDiagnostic(diagnostics);

        RegisterProperty<double>(() => EstimatedCommunicationDelay,
                new DevicePropertyMetadata(Resources.Estimated_Comm_Delay,
                    Resources
                        .The_estimated_overhead_involved_in_the_communication_from_the_GNSS_receiver_to_this_computer___Used_to_attempt_to_adjust_positions_to_real_time_,
                    true),
                new DevicePropertyValueMetadata(
                    new DecimalPropertyValueValidator(double.MinValue, double.MaxValue, 1),
                    new DecimalValueFormatter(4, 1),
                    new DevicePropertyUnits(Unit.Milliseconds)))
            .AsDiagnostic(diagnostics);

        // The note-taking device reads the delay here; registered like the attachment's own
        // CommunicationDelay, which the attachment keeps (a second setting of that name would hide it).
        if (_plugin is GnssNoteTakingDevice)
        {
            RegisterProperty(() => CommunicationDelay,
                    new DevicePropertyMetadata(Resources.Communication_Delay,
                        Resources
                            .The_estimated_overhead_involved_in_the_communication_from_the_GNSS_receiver_to_this_computer___Used_to_attempt_to_adjust_positions_to_real_time_),
                    new DevicePropertyValueMetadata(
                        new NumericPropertyValueValidator(int.MinValue, int.MaxValue) { IncrementSize = 10 },
                        new NumericValueFormatter(), new DevicePropertyUnits(Unit.Milliseconds)))
                .AsSetting(GnssModule.SettingsGroup);
        }

        // Registered with no validator or formatter; only its value is carried.
        RegisterProperty(() => OffsetMigrationPerformed,
            new DevicePropertyMetadata(nameof(OffsetMigrationPerformed)),
            new DevicePropertyValueMetadata(),
            false);

        RegisterProperty(() => HasStackedPlots,
                new DevicePropertyMetadata(Resources.Stacked_Plots,
                    Resources.HasStackedPlotsPropertyDescription),
                new DevicePropertyValueMetadata(formatter: new YesNoBooleanFormatter()))
            .AsDiagnostic(editable);

        RegisterProperty(() => StackAlleyLength,
                new DevicePropertyMetadata(Resources.Stack_Alley_Length,
                    Resources.StackAlleyLengthPropertyDescription),
                new DevicePropertyValueMetadata(
                    new DecimalPropertyValueValidator(0, 65535, 9),
                    new DecimalValueFormatter(3, 3, 3, 2),
                    MapUnits.AlleyLength))
            .AsDiagnostic(editable);

        // Plots per stack accepts 1 to 10000 and has no units.
        RegisterProperty(() => PlotsPerStack,
                new DevicePropertyMetadata(Resources.Plots_Per_Stack,
                    Resources.PlotsPerStackPropertyDescription),
                new DevicePropertyValueMetadata(new NumericPropertyValueValidator(1, 10000),
                    DevicePropertyUnits.None))
            .AsDiagnostic(editable);
    }

    private void WhenDataTimerTicks(object state)
    {
        // Skips when the GNSS module is disabled; this manager's IsEnabled is always true.
        if (!IsEnabled || !GnssModule.IsEnabled)
        {
            return;
        }

        // Reaching this line means no position restarted the timer for a full period, so the rate
        // is zeroed and its history cleared.
        Logger.LogWarning("GNSS is enabled but data has not been received");
        UpdateRate = 0;
        lock (_averageUpdate)
        {
            _averageUpdate.Clear();
        }

        // Reports at most once a minute. The report time is updated even when no toast is shown
        // below.
        if ((DateTime.Now - _lastReport).TotalMinutes > 1)
        {
            var elapsed = DateTime.Now - _lastReceivedTime;
            // The toast is also skipped when the module disables its data timeout.
            if (elapsed.TotalMilliseconds > 50 &&
                !GnssModule.DisableDataTimeout

               )
            {
                // Uses the receiver's NMEA processor when the device is an IGnssReceiver.
                // Otherwise it uses the device itself, if the device processes NMEA.
                var nmeaProcessor = GnssModule.GnssDevice as INmeaProcessor;
                if (GnssModule.GnssDevice is IGnssReceiver receiver)
                {
                    nmeaProcessor = receiver.NmeaProcessor;
                }

                // Gaps over 2 minutes are shown in whole minutes, shorter ones in seconds with one
                // decimal. Example: 150 s shows 2 minutes, and 90 s shows 90.0 seconds.
                var secondsString = elapsed.TotalMinutes > 2
                    ? $"{(int)elapsed.TotalMinutes} {DorneBex.Core.Properties.CommonResources.ToLongString_Minutes}"
                    : $"{elapsed.TotalSeconds:N1} {DorneBex.Core.Properties.CommonResources.ToLongString_Seconds}";

                // A LastReceiveTime under 2 seconds selects the message that data arrives without
                // a valid position. Otherwise the no-data message is shown with the elapsed time.
                if (nmeaProcessor != null && nmeaProcessor.LastReceiveTime < TimeSpan.FromSeconds(2))
                {
                    // While NMEA is still arriving, the processor's estimated rate replaces the 0
                    // set above, unless that estimate is Zero.
                    if (nmeaProcessor.EstimatedUpdateRate != ReceiverUpdateRates.Zero)
                    {
                        TrySetPropertyValue(nameof(UpdateRate),
                            nmeaProcessor.EstimatedUpdateRate.ToHz(),
                            true,
                            IsDiagnosticsEnabled);
                    }

                    ToastNotificationPost.SendWarning(Resources.GNSS_is_connected_and_data_is_being_received_however_a_valid_position_could_not_be_determined__Fix_may_be_invalid,
                        Resources.GNSS_Error
                    );
                }
                else
                {
                    ToastNotificationPost.SendWarning(
                        string.Format(Resources.GNSS_data_has_not_been_received_for_more_than__0____Check_your_GNSS_device_to_ensure_it_is_connected_,
                            secondsString
                        ),
                        Resources.GNSS_Error
                    );
                }
            }

            _lastReport = DateTime.Now;
        }
    }

    /// <summary>
    /// The order of steps matters. The rate and speed use the previous position, and
    /// CalculateLatency compares against it. Only after the offset is applied does the current
    /// position replace it.
    /// </summary>
    private void WhenPositionReceived(object sender, GnssPositionReceivedEventArgs e)
    {
        // Handle time stamp of the GNSS data for Update Rate and Clock Offset
        var sw = new Stopwatch();
        // Times the whole handler for the slow-processing warning at the end.
        sw.Start();

        if (_previousPosition?.ReceiveTime != null && e.Position.ReceiveTime != null)
        {
            // Difference of the two positions' elapsed times. A positive value is taken as the
            // interval between updates, and a negative one as an out-of-order position. Zero falls
            // through to normal processing.
            var elapsedDiff = _previousPosition.GetElapsedTime() - e.Position.GetElapsedTime();
            if (elapsedDiff.TotalMilliseconds > 0)
            {
                // Warns when the interval exceeds twice the receiver's nominal period; for
                // example, a 10 Hz receiver warns above 0.2 s.
                if (GnssModule.ReceiverUpdateRate > 0 &&
                    elapsedDiff.TotalSeconds > 1 / GnssModule.ReceiverUpdateRate * 2)
                {
                    Logger.LogWarning(
                        "Took {Elapsed} ms to receive updated position from receiver which was {PositionElapsed} ms old",
                        elapsedDiff.TotalMilliseconds, e.Position.GetElapsedTime().TotalMilliseconds);
                }

                // Instantaneous rate in Hz, with the interval clamped to at least 1 ms. Example:
                // 100 ms gives 10 Hz, and 0.4 ms gives 1000 Hz.
                var latestUpdateRate = 1000 / Math.Max(elapsedDiff.TotalMilliseconds, 1);

                // A rate of 100 Hz or more means the positions are at most 10 ms apart. An equal
                // position that close is dropped before the timer reset, the offsets, and becoming
                // the previous position.
                if (latestUpdateRate >= 100 && _previousPosition.Equals(e.Position))
                {
                    // Don't log spurious duplicate positions
                    return;
                }

                // Published first, then added to the rolling window of the last 10 rates.
                TrySetPropertyValue(nameof(UpdateRate), latestUpdateRate, true, IsDiagnosticsEnabled);

                lock (_averageUpdate)
                {
                    _averageUpdate.Enqueue(latestUpdateRate);
                    if (_averageUpdate.Count > 10)
                    {
                        _averageUpdate.Dequeue();
                    }
                }
            }
            else if (elapsedDiff.TotalMilliseconds < 0)
            {
                // Repeats with the same timestamp are dropped silently, and only differing
                // timestamps are logged. Either way, the position is discarded.
                if (e.Position.TimeStamp != _previousPosition.TimeStamp)
                {
                    Logger.LogWarning(
                        "Receiving positions out of order. Current {CurrentPositionTimestamp:HH:mm:ss.fff} {CurrentPositionReceiveTime:HH:mm:ss.fff} previous {LastPositionTimestamp:HH:mm:ss.fff} {LastPositionReceiveTime:HH:mm:ss.fff}. Elapsed {Elapsed}. GPS Time current: {CurrentGpsTimestamp:HH:mm:ss.fff} prev: {LastGpsTimestamp:HH:mm:ss.fff}",
                        e.Position.TimeStamp, e.Position.ReceiveTime, _previousPosition.TimeStamp,
                        _previousPosition.ReceiveTime, elapsedDiff.TotalMilliseconds,
                        e.Position.TimeStamp, _previousPosition.TimeStamp);
                }

                return;
            }
        }

        // Each timestamp's speed is counted once; a repeated timestamp adds nothing.
        if (e.Position.Speed is not null &&
            (_previousPosition == null || _previousPosition.TimeStamp != e.Position.TimeStamp))
        {
            lock (_averageSpeed)
            {
                _averageSpeed.Enqueue(e.Position.Speed.Value);
                if (_averageSpeed.Count > 10)
                {
                    _averageSpeed.Dequeue();
                }
            }
        }

        // Must run before _previousPosition is replaced, because its delay estimate compares
        // against it.
        CalculateLatency(e);

        // Reset the data timeout for the new data
        _lastReceivedTime = DateTime.Now;
        // Accepted data pushes the watchdog tick a full period away.
        _dataTimer.Change(TimeSpan.FromSeconds(DataFrequencyTimeout), TimeSpan.FromSeconds(DataFrequencyTimeout));

        // Offsets are applied to the raw position, using the raw previous position for the heading
        // and observer 1.
        var offsetPosition = ApplyOffset(e.Position, _previousPosition);
        // Only a non-null result updates the offset coordinates and reaches OffsetPositionReceived
        // subscribers.
        if (offsetPosition != null)
        {
            SetPropertyValue(() => OffsetLatitude, offsetPosition.Latitude);
            SetPropertyValue(() => OffsetLongitude, offsetPosition.Longitude);
            RaiseOffsetPositionReceived(new GnssPositionReceivedEventArgs(offsetPosition));
        }

        // Diagnostic data is logged at most once per second.
        if ((DateTime.Now - _lastLog).TotalSeconds >= 1.0)
        {
            _lastLog = DateTime.Now;
            if (DiagnosticLogger != null && IsDiagnosticsEnabled)
            {
                // log raw Gnss data
                LogDiagnosticData();
            }
        }

        // Stores the raw position, not the offset one.
        _previousPosition = e.Position;

        // Warns when handling one position took more than 100 ms.
        if (sw.ElapsedMilliseconds > 100)
        {
            Logger.LogWarning(
                "Took {Elapsed} ms for GNSSAttachment to process position. {PositionElapsed} ms elapsed {Position}",
                sw.ElapsedMilliseconds, e.Position.GetElapsedTime().TotalMilliseconds, e.Position);
        }
    }

    #endregion
}
