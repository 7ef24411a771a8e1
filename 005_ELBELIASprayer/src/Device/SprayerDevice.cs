/*
 * Presents a sprayer (applicator) as a plot collector whose actuators, sensors and stored
 * calibration live on an injected firmware device, while a lazily resolved spray controller
 * handles manual cycles. Enabling reads the JSON settings file, migrating or creating it if
 * needed, tells the firmware how many actuator modules to expect and enables it. It then waits for
 * all actuators, loads the stored settings into them and writes the result back to disk before
 * adding the controller and firmware as modules; disabling unregisters, disables and removes them
 * again. Plots are started and completed explicitly, and completion snapshots every data source
 * into a cache that GetPlotValue serves. The _isEnabling, _disabling and
 * _suppressSettingsChangedEvent flags coordinate enable, disable and the background module
 * reconnect with the firmware's events.
 */
using AsyncAwaitBestPractices;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.Scripting;
using ELBELIA.Gnss.Plugin;
using ELBELIA.Sprayer.Device.Actuators;
using ELBELIA.Sprayer.Device.Sensors;
using ELBELIA.Sprayer.Properties;
using ELBELIA.Sprayer.Settings;
using DorneBex.Core;
using SELVEREN.Common;
using DorneBex.Core.IO;
using SELVEREN.Common.Units;
using DorneBex.Mvvm.Notification;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using static System.IO.Path;

namespace ELBELIA.Sprayer.Device
{
    /// <summary>
    /// Represents a sprayer device.
    /// </summary>
    [Injectable(InjectAs.Singleton)]
    [Injectable<ISprayerDevice>(InjectAs.ForwardSingleton)]
    [Injectable<IEnableable>(InjectAs.ForwardSingleton)]
    public class SprayerDevice : PlotCollector, ISprayerDevice
    {
        #region Base overrides

        public const string DeviceName = "Applicator";
        public const string IconFileName = "Alvo.png";
        /// <summary>
        /// File name and folder of the older settings location; FindOrCreateSettingsFiles migrates
        /// from here only when neither current settings file exists.
        /// </summary>
        public const string OldSettingsFileName = "SprayerDeviceSettings.json";
        /// <summary>
        /// Relative to Configuration.ConfigurationRoot, so the old file sits in a sibling folder of
        /// the configuration root.
        /// </summary>
        public const string OldSettingsRelativeDirectory = @"..\Sprayer\Settings";
        /// <summary>
        /// After migration the old file is renamed to this, so its original name no longer exists
        /// and the migration does not run again.
        /// </summary>
        public const string RenamedOldSettingsFileName = "SprayerDeviceSettings - Old.json";
        public const string SettingsDirName = "Settings";
        /// <summary>
        /// The same file name is used under both the plugin root and the configuration root, each
        /// inside SettingsDirName.
        /// </summary>
        public const string SettingsFileName = "ApplicatorDeviceSettings.json";

        /// <summary>
        /// Plots here consist of a single cycle: NotifyPlotStarted and NotifyPlotCompleted pass
        /// plot and cycle number 1 every time.
        /// </summary>
        public override CycleQueuingMode CycleQueuingMode => CycleQueuingMode.RegisterOneCycle;

        /// <inheritdoc/>
        public bool EnableAttachmentSensors => _sprayerAttachment != null;

        /// <inheritdoc/>
        public DeviceSetting<int> FlushDurationProperty { get; private set; }

        /// <inheritdoc />
        public DeviceSetting<int> PrimeDurationProperty { get; private set; }

        /// <inheritdoc />
        public DeviceSetting<bool> ShowSpotSprayButtonProperty { get; private set; }

        /// <summary>
        /// Read live from the firmware device, so the list reflects whatever actuators it currently
        /// reports.
        /// </summary>
        public IReadOnlyList<ISprayerActuator> Actuators => SprayerFirmwareDevice.Actuators;

        public override bool SupportsScripts => false;

        /// <summary>
        /// Developer mode is held by the firmware device; in Attach it turns a failed hardware
        /// check into a warning instead of an exception.
        /// </summary>
        public override bool IsDeveloperModeActive
        {
            get => SprayerFirmwareDevice.IsDeveloperModeActive;
            set
            {
                SprayerFirmwareDevice.IsDeveloperModeActive = value;
                // Raised after the firmware value is set, so listeners reading the property see
                // the new state.
                RaiseDeveloperModeActiveChanged();
            }
        }

        public override string ImagePath => "Alvo";
        /// <summary>
        /// The controller is resolved on first access through the Lazy wrapper rather than in the
        /// constructor.
        /// </summary>
        public ISprayController SprayController => _sprayController.Value;

        public ISprayerFirmwareDevice SprayerFirmwareDevice { get; }

        public override bool EnableEmulator
        {
            get => SprayerFirmwareDevice.EnableEmulator;
            set => SprayerFirmwareDevice.EnableEmulator = value;
        }

        /// <inheritdoc/>
        public DevicePropertyGrouping SettingsGroup => _settingsGroup ?? ( _settingsGroup = new DevicePropertyGrouping(nameof(System), Devices.Properties.Resource.System) { CategoryDisplayName = Devices.Properties.Resource.System, GroupDisplayName = Devices.Properties.Resource.System } );

        /// <inheritdoc/>
        public override CycleValue? GetCycleValue(IDataSourceProperty dataSource, int observer, int completedCycles, int range, int row)
        {
            // Returns null for every source; plot-level values come from GetPlotValue instead.
            return null;
        }
        /// <summary>
        /// Snapshot of every data source taken at plot completion; cleared and refilled by
        /// NotifyPlotCompleted and read by GetPlotValue.
        /// </summary>
        private readonly Dictionary<IDataSourceProperty, PlotValue> _plotValues = new();

        /// <inheritdoc/>
        public override PlotValue? GetPlotValue(IDataSourceProperty dataSource, int observer, int completedCycles, int range, int row)
        {
            // Pressure is never plotted. When there are no actuator modules PressureProperty is
            // null and this comparison is false.
            if(dataSource.Equals(PressureProperty))
                return null;

            // Per-boom application-rate and flow-rate properties are excluded as well; the list is
            // flattened across all modules on each call.
            var sourcesWithSensorData = BoomSensorDataList.SelectMany(data => new IDeviceProperty[] { data.ApplicationRateProperty, data.FlowRateProperty });
            if(sourcesWithSensorData.Contains(dataSource))
                return null;

            // After a plot has completed, the value captured at that moment wins over the live
            // value.
            if(_plotValues.TryGetValue(dataSource, out var plotValue))
                return plotValue;

            // With no snapshot, the live value is captured along with its dependencies; TryAdd
            // keeps the first capture when two dependencies share an id.
            ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Builder? dependencyCaptures = ImmutableDictionary.CreateBuilder<DevicePropertyIdentifier, DevicePropertyValueCapture>();
            if(dataSource.Dependencies != null)
                foreach(IDeviceProperty dependency in dataSource.Dependencies)
                    dependencyCaptures.TryAdd(dependency.GetId(), dependency.CaptureValue());

            return new PlotValue(dataSource.Value, dataSource.DevicePropertyUnits, dependencyCaptures.ToImmutable());
        }

        /// <inheritdoc/>
        public override string Name => DeviceName;

        /// <inheritdoc/>
        public sealed override string Version { get; }

        #endregion Base overrides

        #region ISprayerDevice

        /// <summary>
        /// Raised from SetupForCollectCore each time the base class prepares for collection.
        /// </summary>
        public event EventHandler SetupForCollection;

        /// <inheritdoc />
        public event EventHandler<ValueChangedEventArgs<IGnssAttachment>> GnssAttachmentChanged;

        /// <inheritdoc />
        public IGnssAttachment GnssAttachment
        {
            get => _gnssAttachment;
            private set
            {
                // The event fires only on an actual change and carries the new value first, then
                // the old one; setting the same attachment twice raises nothing.
                if(_gnssAttachment != value)
                {
                    var oldValue = _gnssAttachment;
                    _gnssAttachment = value;
                    GnssAttachmentChanged?.Invoke(this, new ValueChangedEventArgs<IGnssAttachment>(value, oldValue));
                }
            }
        }

        /// <inheritdoc />
        public IReadOnlyList<IBoomSensorData> BoomSensorDataList => ActuatorModules.SelectMany(module => module.BoomSensorDataList).ToList();

        /// <inheritdoc />
        public IReadOnlyList<DeviceProperty<double>> ApplicationRateProperties => ActuatorModules.SelectMany(module => module.ApplicationRateProperties).ToList();

        /// <inheritdoc />
        public IReadOnlyList<DeviceProperty<double>> FlowRateProperties => ActuatorModules.SelectMany(module => module.FlowRateProperties).ToList();

        /// <inheritdoc />
        public DeviceProperty<double>? PressureProperty => ActuatorModules.FirstOrDefault()?.PressureProperty;

        /// <inheritdoc />
        public DeviceSetting<int> StartLeadTimeProperty { get; private set; }

        /// <inheritdoc />
        public DeviceSetting<int> StopLeadTimeProperty { get; private set; }

        /// <inheritdoc />
        public DeviceSetting<int> ConnectedModulesProperty { get; private set; }

        /// <inheritdoc />
        public DeviceSetting<bool> StopOnTimeProperty { get; private set; }

        /// <inheritdoc />
        public DeviceSetting<double> TargetDriveSpeedProperty { get; private set; }

        /// <inheritdoc />
        public int StartLeadTime => StartLeadTimeProperty.Value;

        /// <inheritdoc />
        public int StopLeadTime => StopLeadTimeProperty.Value;

        /// <inheritdoc />
        public int ConnectedModules => ConnectedModulesProperty.Value;

        /// <inheritdoc />
        public bool StopOnTime => StopOnTimeProperty.Value;

        /// <inheritdoc />
        public int FlushDuration => FlushDurationProperty.Value;

        /// <inheritdoc />
        public int PrimeDuration => PrimeDurationProperty.Value;

        /// <inheritdoc />
        public bool ShowSpotSprayButton => ShowSpotSprayButtonProperty.Value;

        /// <inheritdoc />
        public double TargetDriveSpeed => TargetDriveSpeedProperty.Value;

        /// <inheritdoc />
        public SprayerDeviceSettings StoredSettings { get; private set; }

        /// <inheritdoc />
        public IReadOnlyList<ISprayerActuatorModule> ActuatorModules => SprayerFirmwareDevice.ActuatorModules;

        /// <inheritdoc />
        public IReadOnlyList<ISprayerActuator> GetAirActuators()
            => Actuators.Where(a => a.ActuatorFunction == SprayerActuatorFunction.Air).ToList();

        /// <inheritdoc />
        public PluginConfiguration Configuration { get; }

        /// <inheritdoc />
        public SprayMode SprayMode { get; set; }

        /// <inheritdoc />
        public int ActiveBoomCount => Booms.Count;

        /// <inheritdoc />
        public async Task NotifyPlotStarted()
        {
            // IsCycling is set before the started events so handlers already see the device as
            // cycling.
            Logger.LogInformation("Starting plot");
            IsCycling = true;
            // Plot 1 is started before its cycle 1, mirroring the reverse order used on
            // completion.
            await OnPlotStarted(1, 1);

            await OnCycleStarted(1, 1, false);
        }

        /// <inheritdoc />
        public void NotifyPlotCompleted()
        {
            // The stopwatch keeps running into the background task, so the logged time includes
            // the completion events.
            var timer = Stopwatch.StartNew();
            Logger.LogInformation("Completing plot");

            // Clearing first matters because Add below throws on a key that already exists, and
            // the same sources persist between plots.
            _plotValues.Clear();
            // Every data source is captured at this instant, so later reads through GetPlotValue
            // return the values at plot end, not live ones.
            foreach(IDataSourceProperty dataSourceProperty in DataSources)
            {
                ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Builder? dependencyCaptures = ImmutableDictionary.CreateBuilder<DevicePropertyIdentifier, DevicePropertyValueCapture>();
                if(dataSourceProperty.Dependencies != null)
                    foreach(IDeviceProperty dependency in dataSourceProperty.Dependencies)
                        dependencyCaptures.TryAdd(dependency.GetId(), dependency.CaptureValue());

                PlotValue result = new PlotValue(dataSourceProperty.Value, dataSourceProperty.DevicePropertyUnits, dependencyCaptures.ToImmutable());
                // A data source listed twice in DataSources would make Add throw here.
                _plotValues.Add(dataSourceProperty, result);
            }

            // Cleared synchronously, before the completion events, which run later on the thread
            // pool.
            IsCycling = false;

            // The caller returns at once; cycle completion is raised before plot completion, and
            // exceptions go to SafeFireAndForget's handler rather than to the caller.
            Task.Run(async () =>
            {
                await OnCycleCompleted(1, 1, false);
                await OnPlotCompleted(1, 1);

                Logger.LogDebug("It took {Elapsed} ms to notify plot completed", timer.ElapsedMilliseconds);
            }).SafeFireAndForget();
        }

        /// <summary>
        /// Boom numbers are 1-based. With 4 active booms, boom 6 falls back to the stored settings;
        /// if no spacing is stored there, a warning is raised and 0 is returned.
        /// </summary>
        public double GetBoomSpacing(int boomNumber)
        {
            if(boomNumber <= 0 || boomNumber > ActiveBoomCount)
            {
                var storedSpacing = StoredSettings.FindBoomSpacing(boomNumber);
                if(storedSpacing is null)
                {
                    var message = string.Format(Resources.Invalid_boom_number__0___Cannot_determine_boom_spacing_offset_, boomNumber);
                    Logger.LogWarning(message);
                    RaiseWarningOccurred(new WarningEventArgs(message));
                }
                else
                {
                    return storedSpacing.Value;
                }

                return 0;
            }

            // In range, the spacing comes from the live boom actuator through GetBoom, which
            // indexes Booms at boomNumber - 1.
            return GetBoom(boomNumber).BoomSpacing;
        }

        /// <inheritdoc />
        public void RequestCycle() => RaiseCycleRequested();

        /// <inheritdoc />
        public ISprayerActuator? FlushActuator => Actuators.FirstOrDefault(a => a.ActuatorFunction == SprayerActuatorFunction.Wash);

        /// <inheritdoc />
        public ISprayerActuator? AirActuator => Actuators.FirstOrDefault(a => a.ActuatorFunction == SprayerActuatorFunction.Air);

        /// <inheritdoc />
        public double GetTotalBoomSpacing(int boomNumber)
        {
            // Sums booms 1 through boomNumber. With spacings 0.5, 0.5 and 0.75, boom 3 gives 1.75;
            // zero or a negative number gives 0 because the loop never runs.
            double spacing = 0;
            for(int i = 1; i <= boomNumber; i++)
                spacing += GetBoomSpacing(i);

            return spacing;
        }

        /// <inheritdoc />
        public bool HasActiveBoom(int boomNumber) => Booms.Any(boom => boom.BoomNumber == boomNumber);

        #endregion ISprayerDevice

        #region ITraitRepetitionAware

        /// <summary>
        /// Every trait this device reports is treated as repeating.
        /// </summary>
        public bool AreAllTraitsRepetitive => true;

        #endregion ITraitRepetitionAware

        #region Protected interface

        /// <inheritdoc />
        public override bool SupportsCountdown => false;

        /// <inheritdoc />
        public override bool IsManualCycleAllowed => true;

        /// <inheritdoc />
        public override int TotalObservers => IsEnabled ? 1 : -1;

        /// <inheritdoc />
        public IReadOnlyList<ISprayerActuator> Booms => SprayerFirmwareDevice.Actuators.Where(a => a.ActuatorFunction == SprayerActuatorFunction.Boom).ToList();

        /// <inheritdoc/>
        public override bool CanCollectInMode(CollectionMode collectionMode) => collectionMode == CollectionMode.Test;

        /// <inheritdoc/>
        public string CollectionVerbage => Resources.Apply;

        /// <inheritdoc/>
        public string CollectionImagePath => ImagePath;

        /// <inheritdoc />
        public ISprayerActuator GetBoom(int boomNumber) => Booms[boomNumber - 1];

        /// <inheritdoc />
        public Task LoadSettingsFromDisk()
        {
            // Rereads the file, then SyncSettings waits up to 5 seconds for actuators, can throw
            // DeviceEnableException and writes the merged settings back to disk.
            this.StoredSettings = GetSettingsFromDisk();
            return SyncSettings();
        }

        /// <inheritdoc />
        public async Task SaveAllSettingsAsync(SprayerDeviceSettings settings)
        {
            // The file is written before the settings are applied, so it holds the new values even
            // if applying them fails.
            StoredSettings = settings;
            settings.Save(this.GetSettingsPath());
            // Applied now only while the modules are connected; otherwise the next enable loads the file.
            if(IsEnabled)
            {
                // Device-level settings are loaded first, then the firmware pushes them to the
                // actuators.
                this.LoadAllSettings(settings, LoggerFactory.CreateLogger<SprayerDevice>());
                await SprayerFirmwareDevice.SyncSettings();
            }
            else
                ConnectedModulesProperty.SetValue(settings.ConnectedModules);

            // Suppressed while a background module reconnect is running.
            await RaiseSettingsChanged();
        }

        /// <inheritdoc />
        protected sealed override async Task Attach(IPlotCollectorAttachment attachment)
        {
            // The base class handles the attachment first; the type-specific work follows.
            await base.Attach(attachment);

            switch(attachment)
            {
                case IGnssAttachment gnssAttachment:
                    Logger.LogInformation("Attaching GNSS attachment to sprayer");
                    // Goes through the property setter, which raises GnssAttachmentChanged.
                    GnssAttachment = gnssAttachment;
                    break;

                case ISprayerAttachment sprayerAttachment:
                    // Reattaching the same sensor attachment is a no-op and skips the hardware
                    // check.
                    if(_sprayerAttachment == attachment)
                        break; //No change

                    Logger.LogInformation("Attaching Sprayer Attachment to Sprayer");

                    // The actuator modules must support the sensor attachment. In developer mode a
                    // failure only shows a warning; otherwise it throws and _sprayerAttachment
                    // keeps its previous value.
                    var verifyActuatorModuleResult = SprayerFirmwareDevice.VerifyActuatorModuleHardwareForSensorAttachment(Logger);
                    if(verifyActuatorModuleResult != ValidationResult.Success)
                    {
                        if(IsDeveloperModeActive)
                            await UserNotification.ShowWarning(verifyActuatorModuleResult.ErrorMessage!);
                        else
                            throw new DeviceEnableException(verifyActuatorModuleResult.ErrorMessage!);
                    }

                    // The field is set before the digital sensors are enabled, so it is already
                    // set if that call throws.
                    _sprayerAttachment = sprayerAttachment;
                    await SprayerFirmwareDevice.EnableDigitalSensors();
                    break;
                default: break;
            }
        }

        /// <inheritdoc/>
        protected sealed override Task Cycle(CollectionMode collectionMode) => SprayController.HandleManualCycle();

        /// <inheritdoc />
        protected sealed override async Task Detach(IPlotCollectorAttachment attachment)
        {
            // The base class detaches first, then the type-specific cleanup runs.
            await base.Detach(attachment);

            switch(attachment)
            {
                case IGnssAttachment _:
                    GnssAttachment = null;
                    break;

                case ISprayerAttachment _:
                    try
                    {
                        // Sensors are disabled only while the firmware is enabled; errors are
                        // logged and not rethrown, so detaching always completes.
                        if(SprayerFirmwareDevice.IsEnabled)
                            await SprayerFirmwareDevice.DisableDigitalSensors().ConfigureAwait(false);
                    }
                    catch(Exception ex)
                    {
                        Logger.LogError(ex, "An error occurred while disabling the digital sensors while detaching the sensor attachment");
                    }
                    finally
                    {
                        // Runs whether or not disabling the sensors succeeded, so the device
                        // always ends up with no sensor attachment.
                        _sprayerAttachment = null;
                    }
                    break;

                default: break;
            }
        }

        /// <inheritdoc />
        protected sealed override async Task DisableDevice()
        {
            try
            {
                // While true, Disabled events from the firmware are ignored (see
                // WhenSprayerFirmwareDeviceDisabled), so the device's own shutdown is not reported
                // as an unexpected loss.
                _disabling = true;
                Logger.LogInformation("Disabling {SprayerDevice}", Name);

                await base.DisableDevice();

                // Unregistering runs before the modules are disabled; ConnectedModulesProperty
                // stays registered because it was registered in CreateSettings, not in
                // RegisterSettings.
                UnregisterSettings();

                // The controller is disabled before the firmware it drives.
                await SprayController.Disable();
                await SprayerFirmwareDevice.Disable();

                RemoveModule(SprayController);
                RemoveModule(SprayerFirmwareDevice);
                // Unsubscribes the three handlers added in EnableDevice, so a later enable does
                // not subscribe them twice.
                SprayerFirmwareDevice.Disabled -= WhenSprayerFirmwareDeviceDisabled;
                SprayerFirmwareDevice.ErrorOccurred -= WhenSprayerFirmwareDeviceErrorOccurred;
                SprayerFirmwareDevice.WarningOccurred -= WhenSprayerFirmwareDeviceWarningOccurred;
            }
            finally
            {
                // Reset in finally, so an exception in any step does not leave firmware events
                // suppressed.
                _disabling = false;
            }
        }

        /// <inheritdoc />
        protected sealed override async Task<bool> EnableDevice()
        {
            Logger.LogInformation("Enabling {SprayerDevice}", Name);
            // While true, SaveSettingsCore does not start a module reconnect, and
            // SaveSettingsToDisk still logs a normal save.
            _isEnabling = true;

            // Read again on every enable, so edits saved while disconnected take effect.
            StoredSettings = GetSettingsFromDisk();
            SprayerFirmwareDevice.SkipSettingsRefresh = true;
            // The expected module count must be set before Enable, which connects to that many
            // actuator modules.
            await SprayerFirmwareDevice.SetExpectedActuatorModuleCount(StoredSettings.ConnectedModules);

            // Subscribed before Enable so problems raised during enabling are seen; Disabled
            // events are ignored while the firmware is still enabling.
            SprayerFirmwareDevice.Disabled += WhenSprayerFirmwareDeviceDisabled;
            SprayerFirmwareDevice.ErrorOccurred += WhenSprayerFirmwareDeviceErrorOccurred;
            SprayerFirmwareDevice.WarningOccurred += WhenSprayerFirmwareDeviceWarningOccurred;

            await SprayerFirmwareDevice.Enable();
            if(!SprayerFirmwareDevice.IsEnabled)
            {
                Logger.LogWarning("Failed to enable {SprayerFirmwareDevice}", SprayerFirmwareDevice.Name);

                // On failure the UI count is reset to the stored value and false is returned
                // without registering settings or adding modules.
                await ConnectedModulesProperty.SetValueAsync(StoredSettings.ConnectedModules).ConfigureAwait(false);
                _isEnabling = false;
                return false;
            }

            try
            {
                // Settings are registered before SyncSettings loads stored values into them.
                RegisterSettings();
                await SyncSettings();

                // The controller is enabled and both modules are added only after settings are
                // synced.
                await SprayController.Enable();
                await AddModule(SprayController);
                await AddModule(SprayerFirmwareDevice);
                return true;
            }
            catch(Exception ex)
            {
                // Any failure after the firmware is up requests a disable and then rethrows to the
                // caller.
                Logger.LogDebug(ex, "Exception thrown while enabling {Device}.", Name);
                await Disable();
                throw;
            }
            finally
            {
                // Reset on both success and failure; the early-return path above resets it itself.
                _isEnabling = false;
            }
        }

        /// <inheritdoc />
        protected override Task NotifyCountdownTimerStarted(CollectionMode collectionMode) => throw new NotSupportedException();

        /// <inheritdoc />
        protected override Task OnCountdownTimerExpired(CollectionMode collectionMode) => throw new NotSupportedException();

        /// <inheritdoc />
        protected override ValueTask RaiseSettingsChanged()
        {
            // Set only during AttemptModuleReconnect, which raises one event itself when it
            // finishes.
            if(_suppressSettingsChangedEvent)
                return ValueTask.CompletedTask;
            else
                return base.RaiseSettingsChanged();
        }

        /// <inheritdoc />
        protected override async Task SaveSettingsCore()
        {
            // Evaluated before saving, because SaveSettingsToDisk rebuilds StoredSettings from the
            // live settings. With 2 stored and 3 set, this is true; after the save both read 3.
            var shouldAttemptModuleReconnect = IsEnabled && !_isEnabling && ConnectedModules != StoredSettings.ConnectedModules;

            // The base save runs before the file is written, and the reconnect starts only after
            // both.
            await base.SaveSettingsCore();
            SaveSettingsToDisk();

            if(shouldAttemptModuleReconnect)
                AttemptModuleReconnect();
        }

        /// <inheritdoc />
        protected override Task SetupForCollectCore()
        {
            // Nothing else is prepared here; subscribers do the setup.
            SetupForCollection?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        protected override Task StartCollection(CollectionMode collectionMode)
        {
            Logger.LogInformation("Collection started on the sprayer");
            return Task.CompletedTask;
        }

        protected override Task StopCollection(CollectionMode collectionMode)
        {
            Logger.LogInformation("Collection stopped on the sprayer");
            return Task.CompletedTask;
        }

        #endregion Protected interface

        /// <summary>
        /// Resolved on first use through the SprayController property.
        /// </summary>
        private readonly Lazy<ISprayController> _sprayController;
        /// <summary>
        /// True only for the duration of DisableDevice.
        /// </summary>
        private bool _disabling;
        private IGnssAttachment _gnssAttachment;
        /// <summary>
        /// True only for the duration of EnableDevice.
        /// </summary>
        private bool _isEnabling;
        private DevicePropertyGrouping? _settingsGroup;
        private ISprayerAttachment? _sprayerAttachment;
        /// <summary>
        /// True only while AttemptModuleReconnect is re-syncing; RaiseSettingsChanged checks it.
        /// </summary>
        private bool _suppressSettingsChangedEvent;

        public SprayerDevice(PluginConfiguration configuration, ISprayerFirmwareDevice sprayerFirmwareDevice, IDeviceScriptRunner scriptRunner, Lazy<ISprayController> sprayController, ILoggerFactory loggerFactory)
            : base(scriptRunner, loggerFactory)
        {
            // The reported version is the informational version of the assembly containing this
            // class.
            Version = Assembly.GetExecutingAssembly().GetInformationalVersion();
            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            SprayerFirmwareDevice = sprayerFirmwareDevice ?? throw new ArgumentNullException(nameof(sprayerFirmwareDevice));
            _sprayController = sprayController ?? throw new ArgumentNullException(nameof(sprayController));
            // Emulation support is declared here; the emulator switch itself lives on the firmware
            // device.
            SupportsEmulation = true;

            // Creating the settings reads the settings file, so constructing the device can create
            // or migrate files on disk.
            CreateSettings();

            Logger.LogInformation("{SprayerDevice} {Version} constructed", DeviceName, Version);
        }

        private void AttemptModuleReconnect()
        {
            // The user is told first; the reconnect then runs on the thread pool and the caller
            // does not wait for it.
            ToastNotificationPost.Send(
                Resources.Attempting_to_auto_connect_after_changing_the_Connected_Modules_setting,
                Resources.Attempting_Auto_Connect);

            Task.Run(async () =>
            {
                try
                {
                    // Reconnecting is not supported with the emulator; throwing routes it to the
                    // catch, which raises a disabled event.
                    if(EnableEmulator)
                        throw new NotSupportedException();

                    // Settings-changed events are held back while the count and settings are
                    // resynced, then raised once in finally.
                    _suppressSettingsChangedEvent = true;
                    await SprayerFirmwareDevice.SetExpectedActuatorModuleCount(ConnectedModules);
                    // SyncSettings waits up to 5 seconds for actuators and throws
                    // DeviceEnableException if they do not all connect.
                    await SyncSettings();
                }
                catch(Exception ex)
                {
                    Logger.LogError(ex);
                    var message = Resources.Failed_to_auto_connect_after_changing_the_Connected_Modules_setting_Reconnect_to_try_again;
                    // The device reports itself as disabled, marked unexpected and not
                    // recoverable, with a message asking the user to reconnect.
                    await RaiseDeviceDisabled(new DisabledEventArgs(this, message, true, false));
                    return;
                }
                finally
                {
                    // The finally block also runs after the return in catch, so one
                    // settings-changed event fires on both success and failure.
                    _suppressSettingsChangedEvent = false;
                    await RaiseSettingsChanged();
                }

                // Reached only if no exception was thrown.
                ToastNotificationPost.SendSuccess(
                    Resources.Successfully_auto_connected_after_changing_Connected_Modules_setting,
                    Resources.Successful_Auto_Connect);
            }).SafeFireAndForget();
        }

        private void CreateSettings()
        {
            // Start lead time accepts 10 to 5000 ms in steps of 50.
            StartLeadTimeProperty = new DeviceSetting<int>(nameof(StartLeadTime), Resources.StartLeadTime, Resources.StartLeadTimeDescription, SettingsGroup, validator: new NumericPropertyValueValidator(10, 5000) { IncrementSize = 50 }, formatter: new NumericValueFormatter(), units: new DevicePropertyUnits(Unit.Milliseconds));

            // Stop lead time accepts 10 to 8000 ms in steps of 100.
            StopLeadTimeProperty = new DeviceSetting<int>(nameof(StopLeadTime), Resources.StopLeadTime, Resources.StopLeadTimeDescription, SettingsGroup, validator: new NumericPropertyValueValidator(10, 8000) { IncrementSize = 100 }, formatter: new NumericValueFormatter(), units: new DevicePropertyUnits(Unit.Milliseconds));

            // Connected modules accepts 1 to 3 modules; values of 0 or below read from the file
            // are replaced in GetSettingsFromDisk.
            ConnectedModulesProperty = new DeviceSetting<int>(nameof(ConnectedModules),
              Resources.Connected_Modules,
              Resources.The_number_of_actuator_modules_expected_to_be_present_on_the_CAN_network_,
              SettingsGroup,
              validator: new NumericPropertyValueValidator(1, 3) { IncrementSize = 1 },
              formatter: new NumericValueFormatter());

            StopOnTimeProperty = new DeviceSetting<bool>(nameof(StopOnTime), Resources.StopOnTimer, Resources.StopOnTimerDescription, SettingsGroup, formatter: new BooleanValueFormatter());

            // Unlike the others, this setting is given no description or settings group and is not
            // registered in RegisterSettings; it defaults to 4.02 km/h within 0.48 to 16.1 at 2
            // decimals.
            TargetDriveSpeedProperty = new DeviceSetting<double>(nameof(TargetDriveSpeed),
                Resources.TargetDriveSpeed,
                null,
                validator: new DecimalPropertyValueValidator(0.48, 16.1, 2),
                formatter: new DecimalValueFormatter(4, 2),
                defaultValue: 4.02,
                units: new DevicePropertyUnits(Unit.KilometersPerHour, Unit.KilometersPerHour, Unit.MilesPerHour));

            // Flush duration accepts 0 to 30000 ms in steps of 500.
            FlushDurationProperty = new DeviceSetting<int>(nameof(FlushDuration),
                Resources.Flush_Duration,
                Resources.Flush_Duration_Description,
                SettingsGroup,
                validator: new NumericPropertyValueValidator(0, 30000) { IncrementSize = 500 },
                formatter: new NumericValueFormatter(),
                units: new DevicePropertyUnits(Unit.Milliseconds));

            // Prime duration accepts 0 to 15000 ms in steps of 10.
            PrimeDurationProperty = new DeviceSetting<int>(nameof(PrimeDuration),
                Resources.Prime_Duration,
                Resources.Prime_Duration_Description,
                SettingsGroup,
                validator: new NumericPropertyValueValidator(0, 15000) { IncrementSize = 10 },
                formatter: new NumericValueFormatter(),
                units: new DevicePropertyUnits(Unit.Milliseconds));

            ShowSpotSprayButtonProperty = new DeviceSetting<bool>(nameof(ShowSpotSprayButtonProperty),
                Resources.SpotSpray_ShowButtonSettingName,
                Resources.SpotSpray_ShowButtonSettingDescription,
                SettingsGroup,
                formatter: new BooleanValueFormatter());

            // The module count is loaded and registered at construction, so it can be edited while
            // disconnected; the remaining settings are registered only on enable.
            var storedSettings = GetSettingsFromDisk();
            ConnectedModulesProperty.SetValue(storedSettings.ConnectedModules);
            RegisterSetting(ConnectedModulesProperty, ConnectedModulesProperty.PropertyGroup);
        }

        /// <summary>
        /// Locates all available settings files, and copies the default settings file to the Config folder if it doesn't exist.
        /// </summary>
        private FilePath FindOrCreateSettingsFiles()
        {
            // The user copy lives under the configuration root and the default copy under the
            // plugin root; both use the same folder and file name.
            var userSettingsFile = new FilePath(Combine(Configuration.ConfigurationRoot, SettingsDirName, SettingsFileName));
            var pluginSettingsFile = new FilePath(Combine(Configuration.PluginRoot, SettingsDirName, SettingsFileName));
            var oldSettingsFile = new FilePath(Combine(Configuration.ConfigurationRoot, OldSettingsRelativeDirectory, OldSettingsFileName));

            // Migrate old settings if needed
            if(!userSettingsFile.Exists && !pluginSettingsFile.Exists && oldSettingsFile.Exists)
            {
                Logger.LogInformation("Copying old settings file to Config folder");
                userSettingsFile.Parent.Touch();
                oldSettingsFile.CopyTo(userSettingsFile.Parent, false, SettingsFileName);
                oldSettingsFile.MoveTo(oldSettingsFile.Parent, RenamedOldSettingsFileName);
            }

            // Create default plugin settings
            if(!pluginSettingsFile.Exists)
            {
                Logger.LogInformation("Saving default settings to Plugin folder");
                pluginSettingsFile.Parent.Touch();
                SprayerDeviceSettings.Defaults.Save(pluginSettingsFile);
            }

            // Create default settings for the user
            if(!userSettingsFile.Exists)
            {
                Logger.LogInformation("Copying default settings file to Config folder");
                userSettingsFile.Parent.Touch();
                pluginSettingsFile.CopyTo(userSettingsFile.Parent);
            }

            // Unless a step above threw, this file exists when it is returned.
            return userSettingsFile;
        }

        private SprayerDeviceSettings GetSettingsFromDisk()
        {
            // Any failure to find, create or read the file is logged and reported to the user, and
            // Defaults is used instead.
            SprayerDeviceSettings result = null;
            try
            {
                var fileToLoad = FindOrCreateSettingsFiles();
                result = SprayerDeviceSettings.Deserialize(fileToLoad) ?? throw new Exception("Failed to deserialize settings file");
            }
            catch(Exception e)
            {
                Logger.LogError(e);
                UserNotificationPost.SendError(Resources.Failed_to_load_stored_Applicator_settings__Using_defaults_, Resources.Error_Loading_Settings);
            }

            result ??= SprayerDeviceSettings.Defaults;

            // Migrate settings if needed
            if(result.SettingsVersion < 2)
            {
                foreach(var module in result.Modules)
                    foreach(var actuator in module.Actuators)
                    {
                        actuator.CloseTransitionTime = SprayerActuatorSettings.Defaults.CloseTransitionTime;
                        actuator.OpenTransitionTime = SprayerActuatorSettings.Defaults.OpenTransitionTime;
                    }
            }
            // Files older than version 3 get default pressure and flow calibration and thresholds;
            // the checks add up, so a version 1 file passes through both.
            if(result.SettingsVersion < 3)
            {
                result.SystemPressureCoefficient = SprayerDeviceSettings.Defaults.SystemPressureCoefficient;
                result.SystemPressureOffset = SprayerDeviceSettings.Defaults.SystemPressureOffset;
                result.FlowRateCoefficients = SprayerDeviceSettings.Defaults.FlowRateCoefficients;
                result.SystemPressureMinimumThreshold = SprayerDeviceSettings.Defaults.SystemPressureMinimumThreshold;
                result.SystemPressureMaximumThreshold = SprayerDeviceSettings.Defaults.SystemPressureMaximumThreshold;
                result.ApplicationRateMinimumThresholds = SprayerDeviceSettings.Defaults.ApplicationRateMinimumThresholds;
                result.ApplicationRateMaximumThresholds = SprayerDeviceSettings.Defaults.ApplicationRateMaximumThresholds;
            }

            // A non-positive module count is replaced with the default, so the count passed to the
            // firmware is at least 1.
            if(result.ConnectedModules <= 0)
                result.ConnectedModules = SprayerDeviceSettings.Defaults.ConnectedModules;

            return result;
        }

        private void RegisterSettings()
        {
            // The handler is attached before StopOnTime is registered and detached in
            // UnregisterSettings.
            StopOnTimeProperty.ValueReceived += WhenStopOnTimePropertyValueReceived;

            RegisterSetting(StartLeadTimeProperty, StartLeadTimeProperty.PropertyGroup);
            RegisterSetting(StopLeadTimeProperty, StopLeadTimeProperty.PropertyGroup);
            RegisterSetting(StopOnTimeProperty, StopOnTimeProperty.PropertyGroup);
            RegisterSetting(PrimeDurationProperty, PrimeDurationProperty.PropertyGroup);
            RegisterSetting(FlushDurationProperty, FlushDurationProperty.PropertyGroup);
            RegisterSetting(ShowSpotSprayButtonProperty, ShowSpotSprayButtonProperty.PropertyGroup);
        }

        private void SaveSettingsToDisk()
        {
            Logger.LogInformation("Storing saved settings");
            // The path is built directly, not through FindOrCreateSettingsFiles, so a missing
            // Settings folder is not created here.
            var fileToSave = Combine(Configuration.ConfigurationRoot, SettingsDirName, SettingsFileName);
            // StoredSettings is rebuilt from the current device settings first, so a failure there
            // leaves the existing file in place; the file is then replaced.
            StoredSettings = this.GetAllSettings(LoggerFactory.CreateLogger<SprayerDevice>());
            // The existing file is deleted before the new one is written.
            if(System.IO.File.Exists(fileToSave))
                System.IO.File.Delete(fileToSave);

            StoredSettings.Save(fileToSave);
            // The log text tells a save made while connected or enabling apart from one made while
            // disconnected.
            if(IsEnabled || _isEnabling)
                Logger.LogInformation("Settings saved.");
            else
                Logger.LogInformation("Settings saved in a disconnected state.");
        }

        private async Task SyncSettings()
        {
            // SpinUntil blocks the calling thread for up to 5 seconds waiting for every actuator;
            // on timeout the enable fails with DeviceEnableException.
            if(!SprayerFirmwareDevice.AllActuatorsConnected)
            {
                Logger.LogInformation("Waiting for actuators to connect");
                if(!SpinWait.SpinUntil(() => SprayerFirmwareDevice.AllActuatorsConnected, TimeSpan.FromSeconds(5)))
                    throw new DeviceEnableException(Devices.Properties.Resource.Failed_to_connect_to_all_actuators_over_CAN_port);
            }

            // Actuators are refreshed before the stored settings are loaded into them, then the
            // firmware syncs.
            SprayerFirmwareDevice.RefreshActuators();
            Logger.LogInformation("All actuators connected. Loading settings.");
            this.LoadAllSettings(StoredSettings, LoggerFactory.CreateLogger<SprayerDevice>());
            await SprayerFirmwareDevice.SyncSettings();
            // Saving rebuilds StoredSettings from the device, so after a sync the file holds what
            // the hardware now uses.
            SaveSettingsToDisk();
        }

        private void UnregisterSettings()
        {
            // Mirrors RegisterSettings; ConnectedModulesProperty stays registered.
            UnregisterSetting(StartLeadTimeProperty, StartLeadTimeProperty.PropertyGroup);
            UnregisterSetting(StopLeadTimeProperty, StopLeadTimeProperty.PropertyGroup);
            UnregisterSetting(StopOnTimeProperty, StopOnTimeProperty.PropertyGroup);
            UnregisterSetting(PrimeDurationProperty, PrimeDurationProperty.PropertyGroup);
            UnregisterSetting(FlushDurationProperty, FlushDurationProperty.PropertyGroup);
            UnregisterSetting(ShowSpotSprayButtonProperty, ShowSpotSprayButtonProperty.PropertyGroup);
            StopOnTimeProperty.ValueReceived -= WhenStopOnTimePropertyValueReceived;
        }

        private async void WhenSprayerFirmwareDeviceDisabled(object sender, DisabledEventArgs e)
        {
            // Firmware disables seen while the firmware is still enabling or this device is
            // disabling are ignored, except when a firmware update is required, which is always
            // forwarded.
            if((SprayerFirmwareDevice.IsEnabling || _disabling) && e.Error is not FirmwareUpdateRequiredException)
                return;

            // Re-raised with this device as the source, keeping the firmware's reason and its
            // unexpected and recoverable flags.
            await e.HandleAsync(() => RaiseDeviceDisabled(new DisabledEventArgs(this, e.Reason, e.Unexpected, e.Recoverable)));
        }

        private void WhenSprayerFirmwareDeviceErrorOccurred(object sender, ErrorEventArgs e) => RaiseErrorOccurred(e);

        private void WhenSprayerFirmwareDeviceWarningOccurred(object sender, WarningEventArgs e) => RaiseWarningOccurred(e);

        private async void WhenStopOnTimePropertyValueReceived(object? sender, DevicePropertyValueReceivedEventArgs e)
        {
            // The open-state time property is hidden when StopOnTime is off; the firmware is
            // notified only when the change requires a settings refresh.
            if(SprayerFirmwareDevice.SetActuatorOpenStateTimePropertyIsAlwaysHidden(!this.StopOnTime) is SettingsChangeResult.RequiresSettingsRefresh)
                await e.HandleAsync(() => SprayerFirmwareDevice.NotifySettingsChanged());
        }
    }
}
