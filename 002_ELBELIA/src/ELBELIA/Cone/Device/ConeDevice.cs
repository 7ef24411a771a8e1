using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Cone.Device.Actuators;
using ELBELIA.Cone.Properties;
using ELBELIA.Cone.Settings;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.VCG;
using ELBELIA.Gnss.Plugin;
using ELBELIA.Plugins;
using DorneBex.Core;
using DorneBex.Core.IO;
using SELVEREN.Common.Units;
using Microsoft.Extensions.Logging;
using ErrorEventArgs = ELBELIA.Devices.ErrorEventArgs;

namespace ELBELIA.Cone.Device
{
    [Injectable<IConeDevice>(InjectAs.Singleton)]
    public class ConeDevice : PlotCollector, IConeDevice
    {
        #region Constants

        public const string RenamedOldDefaultSettingsFileName = @"ConePlanterDeviceSettings - Old Defaults.json";

        public const string SettingsDirName = @"Settings";

        public const string SettingsFileName = @"ConePlanterDeviceSettings.json";

        private const int ExpectedActuatorsCount = 8;

        private const int TransitionTimeSettingChangeVersion = 2;

        public static readonly string DeviceName = "Cone";

        #endregion

        #region Fields

        private readonly Dictionary<IDataSourceProperty, PlotValue> _plotValues;

        private readonly ILoggerFactory _loggerFactory;

        private bool _disabling;

        private bool _isEnabling;

        private DevicePropertyGrouping _settingsGroup;

        #endregion

        #region Constructors

        public ConeDevice(PluginConfiguration configuration, IConeFirmwareDevice coneFirmwareDevice, Devices.Scripting.IDeviceScriptRunner scriptRunner, ILoggerFactory loggerFactory)
            : base(scriptRunner, loggerFactory)
        {
            _plotValues = new Dictionary<IDataSourceProperty, PlotValue>();
            Version = Assembly.GetExecutingAssembly().GetInformationalVersion();

            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            ConeFirmwareDevice = coneFirmwareDevice ?? throw new ArgumentNullException(nameof(coneFirmwareDevice));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

            SupportsEmulation = true;
            CreateSettings();
            Logger.LogInformation("Cone {0} constructed", Version);
        }

        #endregion

        #region Events

        public event EventHandler SetupForCollection;

        #endregion

        #region Properties

        protected internal DevicePropertyGrouping SettingsGroup => _settingsGroup ??= new DevicePropertyGrouping(@"System", Resource.System, 1, 0) { CategoryDisplayName = Resource.System, GroupDisplayName = Resource.System };

        public IConeFirmwareDevice ConeFirmwareDevice { get; }

        public PluginConfiguration Configuration { get; }

        /// <summary>
        /// With AllOrNothing, queued cycles either all run or none do.
        /// </summary>
        public override CycleQueuingMode CycleQueuingMode => CycleQueuingMode.AllOrNothing;

        public override bool EnableEmulator
        {
            get => ConeFirmwareDevice.EnableEmulator;
            set => ConeFirmwareDevice.EnableEmulator = value;
        }

        public override string ImagePath => "Spargo";

        public IConeController ConeController { get; protected set; }

        /// <summary>
        /// May be null, this means we're running without GPS.
        /// </summary>
        public IGnssAttachment GnssAttachment { get; private set; }

        public int ConeStartLeadTime
        {
            get => ConeStartLeadTimeProperty.Value;
            set => ConeStartLeadTimeProperty.SetValue(value);
        }

        public int AlleyMarkerStartLeadTime
        {
            get => AlleyMarkerStartLeadTimeProperty.Value;
            set => AlleyMarkerStartLeadTimeProperty.SetValue(value);
        }

        public int AlleyMarkerStopLeadTime
        {
            get => AlleyMarkerStopLeadTimeProperty.Value;
            set => AlleyMarkerStopLeadTimeProperty.SetValue(value);
        }

        public bool EnableAlleyMarker
        {
            get => EnableAlleyMarkerProperty.Value;
            set => EnableAlleyMarkerProperty.SetValue(value);
        }

        public int PlotsPerPass
        {
            get => PlotsPerPassProperty.Value;
            set => PlotsPerPassProperty.SetValue(value);
        }

        /// <model desc="Setting:" />
        public DeviceSetting<int> ConeStartLeadTimeProperty { get; private set; }

        /// <model desc="Setting:" />
        public DeviceSetting<int> AlleyMarkerStartLeadTimeProperty { get; private set; }

        /// <model desc="Setting:" />
        public DeviceSetting<int> AlleyMarkerStopLeadTimeProperty { get; private set; }

        /// <model desc="Setting:" />
        public DeviceSetting<bool> EnableAlleyMarkerProperty { get; private set; }

        public DeviceSetting<int> PlotsPerPassProperty { get; private set; }


        public IActuatorModule PlanterActuatorModule => ConeFirmwareDevice.PlanterActuatorModule;

        public ConeDeviceSettings StoredSettings { get; private set; }

        #endregion

        #region Device Methods

        /// <summary>
        /// Runs device setup for the cone, including:
        /// - Validating number of actuators
        /// - Initializing actuators
        /// - Loading device settings
        /// </summary>
        /// <returns>A Task for asynchronous programming.</returns>
        public Task LoadSettingsFromDisk()
        {
            StoredSettings = GetSettingsFromDisk();
            return SyncSettings();
        }

        #endregion

        #region Public Methods

        public void Initialize(IConeController coneController)
        {
            ConeController = coneController;
            Logger.LogInformation("{0} initialized", Name);
        }

        #endregion

        #region PlotCollector overrides

        protected override async Task Attach(IPlotCollectorAttachment device)
        {
            await base.Attach(device);

            if (device is IGnssAttachment gnssAttachment)
            {
                Logger.LogInformation("Attaching GNSS attachment to planter");
                GnssAttachment = gnssAttachment;
            }
        }

        /// <summary>
        /// A manual cycle is handed to the controller, so ConeController must be set through
        /// Initialize before any cycle runs.
        /// </summary>
        protected override Task Cycle(CollectionMode collectionMode)
        {
            ConeController.HandleManualCycle();
            return Task.CompletedTask;
        }

        protected override async Task Detach(IPlotCollectorAttachment device)
        {
            await base.Detach(device);

            if (device is IGnssAttachment)
            {
                GnssAttachment = null;
            }
        }

        /// <summary>
        /// The disabling flag is set before any firmware call. WhenConeFirmwareDeviceDisabled reads
        /// it to drop the firmware's own Disabled event instead of forwarding it. The finally block
        /// resets it even when a step throws, so later firmware disables are forwarded again.
        /// </summary>
        protected override async Task DisableDevice()
        {
            try
            {
                //This disabling property is required to avoid waiting on the planter to enter manual mode when we disable the cone firmware device, otherwise
                //we'd have a deadlock
                _disabling = true;
                Logger.LogInformation("Disabling {0}", Name);
                await base.DisableDevice();
                UnregisterSettings();

                // The controller is disabled before the firmware device and both modules are
                // removed afterwards. Event handlers are detached last, so a firmware Disabled
                // event raised during teardown still reaches the handler and gets filtered.
                await ConeController.Disable();

                await ConeFirmwareDevice.Disable();

                RemoveModule(ConeController);
                RemoveModule(ConeFirmwareDevice);

                // Detach the events
                ConeFirmwareDevice.Disabled -= WhenConeFirmwareDeviceDisabled;
                ConeFirmwareDevice.ErrorOccurred -= WhenConeFirmwareDeviceErrorOccurred;
                ConeFirmwareDevice.WarningOccurred -= WhenConeFirmwareDeviceWarningOccurred;
            }
            finally
            {
                _disabling = false;
            }
        }

        /// <summary>
        /// Order matters here. Settings are read from disk once, handlers are attached, and the
        /// firmware is enabled with settings refresh skipped. Then settings are registered and
        /// synced before the controller is enabled and modules are added. The controller expects
        /// the actuators configured by SyncSettings.
        /// </summary>
        protected override async Task<bool> EnableDevice()
        {
            Logger.LogInformation("Enabling {0}", Name);
            _isEnabling = true;

            //see if there are settings on disk already, we only want to look on the disk once, as it may otherwise change while we are configuring
            //the connection. (unlikely, but maybe if the user modifies the settings while enabled for some reason, probably means something is wrong
            //but we got the info at the start, so we should use that.
            StoredSettings = GetSettingsFromDisk();

            //don't automatically refresh settings on the device we are attaching to, we need to configure the cone controller correctly first
            ConeFirmwareDevice.SkipSettingsRefresh = true;

            // Attach the events
            ConeFirmwareDevice.Disabled += WhenConeFirmwareDeviceDisabled;
            ConeFirmwareDevice.ErrorOccurred += WhenConeFirmwareDeviceErrorOccurred;
            ConeFirmwareDevice.WarningOccurred += WhenConeFirmwareDeviceWarningOccurred;


            await ConeFirmwareDevice.Enable();

            // A failed firmware enable returns false without registering settings, so there is
            // nothing to roll back here.
            if (!ConeFirmwareDevice.IsEnabled)
            {
                Logger.LogWarning("Failed to enable {0}", ConeFirmwareDevice.Name);
                _isEnabling = false;
                return false;
            }

            try
            {
                RegisterSettings();

                await SyncSettings();

                await ConeController.Enable();

                await AddModule(ConeController);
                await AddModule(ConeFirmwareDevice);

                return true;
            }
            catch (Exception ex)
            {
                // Any failure after the firmware is up runs the full Disable path, which also
                // unregisters settings and detaches handlers. The original exception is then
                // rethrown to the caller.
                Logger.LogDebug(ex, "Exception thrown while enabling {Device}.", Name);

                await Disable();
                throw;
            }
            finally
            {
                // The enabling flag stays true through SyncSettings, so SaveSettingsToDisk logs a
                // connected save during enabling even though IsEnabled is still false.
                _isEnabling = false;
            }
        }

        protected override Task NotifyCountdownTimerStarted(CollectionMode collectionMode)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public async Task NotifyPlotStarted()
        {
            // IsCycling is set before any observer is notified. Observers are numbered from 1 up
            // to TotalObservers, which is PlotsPerPass while enabled. With PlotsPerPass at 4,
            // observers 1 to 4 each receive plot-started and cycle-started for cycle 1.
            Logger.LogInformation("Starting plot");

            IsCycling = true;

            // notify that the collection has started
            for (int observer = 0; observer < TotalObservers; observer++)
            {
                var myObserver = observer + 1;
                Logger.LogDebug("Plot started observer {0}", myObserver);

                // Let the decorator know that cycling has started
                await OnPlotStarted(myObserver, 1);
                await OnCycleStarted(myObserver, 1, false);
            }
        }

        /// <inheritdoc />
        public async Task NotifyPlotCompleted()
        {
            var stopwatch = Stopwatch.StartNew();

            Logger.LogInformation("Completing plot");

            // save our plot values for the data sources
            _plotValues.Clear();
            foreach (var dataSource in DataSources)
            {
                var builder = ImmutableDictionary.CreateBuilder<DevicePropertyIdentifier, DevicePropertyValueCapture>();

                // Dependencies may be null. TryAdd keeps the first capture when two dependencies
                // share an id, so duplicates do not throw.
                if (dataSource.Dependencies is not null)
                {
                    foreach (var dependency in dataSource.Dependencies)
                    {
                        builder.TryAdd(dependency.GetId(), dependency.CaptureValue());
                    }
                }

                var plotValue = new PlotValue(dataSource.Value, dataSource.DevicePropertyUnits, builder.ToImmutable());
                // Add cannot throw on duplicates here only as long as DataSources holds each data
                // source once, since the dictionary is cleared just above.
                _plotValues.Add(dataSource, plotValue);
            }

            // mark the device as not cycling
            IsCycling = false;

            // notify that the collection has completed
            for (int observer = 0; observer < TotalObservers; observer++)
            {
                var myObserver = observer + 1;
                Logger.LogDebug("Cycle completed observer {0}", myObserver);

                // Let the decorator know that cycling has completed
                await OnCycleCompleted(myObserver, 1, true);

                // notify the observers that the plot has completed
                await OnPlotCompleted(myObserver, 1);
            }

            Logger.LogDebug("It took {0} ms to notify plot completed", stopwatch.ElapsedMilliseconds);
        }

        /// <inheritdoc />
        public void RequestCycle()
        {
            RaiseCycleRequested();
        }

        /// <inheritdoc />
        protected override Task OnCountdownTimerExpired(CollectionMode collectionMode)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        protected override async Task SaveSettingsCore()
        {
            await base.SaveSettingsCore();

            SaveSettingsToDisk();
        }

        /// <inheritdoc />
        protected override Task SetupForCollectCore()
        {
            SetupForCollection?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        protected override Task StartCollection(CollectionMode collectionMode)
        {
            Logger.LogInformation("Collection started on the cone");
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        protected override Task StopCollection(CollectionMode collectionMode)
        {
            Logger.LogInformation("Collection stopped on the cone");
            return Task.CompletedTask;
        }

        #endregion

        #region Private Methods

        private void CreateSettings()
        {
            // Lead times are in milliseconds in 50 ms steps, from 10 to 5000 ms for the cone start
            // and 10 to 3000 ms for the alley marker. Plots per pass ranges from 1 to 999 and also
            // sets the observer count.
            ConeStartLeadTimeProperty =
                new DeviceSetting<int>("ConeStartLeadTime", Resources.Cone_Start_Lead_Time,
                    Resources.The_amount_of_time_it_takes_for_the_planter_to_start_and_fully_form_after_the_command_is_issued_,
                    SettingsGroup,
                    unitType: new DevicePropertyUnits(Unit.Milliseconds),
                    valueValidator: new NumericPropertyValueValidator(min: 10, max: 5000) { IncrementSize = 50 },
                    valueFormatter: new NumericValueFormatter());

            AlleyMarkerStartLeadTimeProperty = new DeviceSetting<int>("AlleyMarkerStartLeadTime",
                Resources.Alley_Marker_Start_Lead_Time,
                Resources
                    .The_amount_of_time_it_takes_for_the_planter_to_start_and_fully_form_after_the_command_is_issued_,
                SettingsGroup,

                unitType: new DevicePropertyUnits(Unit.Milliseconds),
                valueValidator: new NumericPropertyValueValidator(min: 10, max: 3000) { IncrementSize = 50 },
                valueFormatter: new NumericValueFormatter());

            AlleyMarkerStopLeadTimeProperty = new DeviceSetting<int>("AlleyMarkerStopLeadTime",
                Resources.Alley_Marker_Stop_Lead_Time,
                Resources.The_amount_of_time_it_takes_for_the_planter_to_stop_and_fully_drain_after_the_command_is_issued_,
                SettingsGroup,
                unitType: new DevicePropertyUnits(Unit.Milliseconds),
                valueValidator: new NumericPropertyValueValidator(min: 10, max: 3000) { IncrementSize = 50 },
                valueFormatter: new NumericValueFormatter());

            PlotsPerPassProperty = new DeviceSetting<int>("PlotsPerPass", Resources.Plots_Per_Pass, Resources.The_number_of_plots_to_plant_for_each_pass_through_the_field, SettingsGroup,
                unitType: new DevicePropertyUnits(Unit.Count), valueValidator: new NumericPropertyValueValidator(1, 999), valueFormatter: new NumericValueFormatter());

            EnableAlleyMarkerProperty = new DeviceSetting<bool>("EnableAlleyMarker", Resources.Alley_Marker_Enabled,
                Resources
                    .Enables_alley_marker_on_the_last_actuator_port__The_last_actuator_will_be_triggered_to_purge_treatments_when_entering_the_alleyway_,
                SettingsGroup, valueFormatter: new BooleanValueFormatter());
        }

        /// <summary>
        /// This returns the settings file under the configuration root. A default file in the
        /// plugin root is always present afterwards and is used as the seed copy for the config
        /// root.
        /// </summary>
        private FilePath FindOrCreateSettingsFiles()
        {
            var configSettingsFile = new FilePath(Path.Combine(Configuration.ConfigurationRoot, SettingsDirName,
                SettingsFileName));
            var pluginSettingsFile =
                new FilePath(Path.Combine(Configuration.PluginRoot, SettingsDirName, SettingsFileName));

            //See if there is an existing plugin settings file, if so move it out of the way and rename it ""ConePlanterDeviceSettings - Old Defaults.json""
            if (pluginSettingsFile.Exists)
            {
                var existingSettings = ConeDeviceSettings.Deserialize(pluginSettingsFile) ??
                                       throw new Exception("Failed to deserialize settings file");
                if (existingSettings.SettingsVersion < TransitionTimeSettingChangeVersion)
                {
                    // Either move the file, or replace it, the existing file may be named "ConePlanterDeviceSettings - Old Defaults.json" already from before.
                    pluginSettingsFile.MoveTo(pluginSettingsFile.Parent, RenamedOldDefaultSettingsFileName);
                }
            }

            //Ensure the plugin settings file exists
            if (!pluginSettingsFile.Exists)
            {
                Logger.LogInformation("Saving default settings to Plugin folder");
                pluginSettingsFile.Parent.Touch();
                ConeDeviceSettings.Defaults.Save((string)pluginSettingsFile);
            }

            //if the config settings file does not exist then copy it, settings exist in a different location for the controller
            if (!configSettingsFile.Exists)
            {
                Logger.LogInformation("Copying default settings file to Config folder");
                configSettingsFile.Parent.Touch();

                pluginSettingsFile.CopyTo(configSettingsFile.Parent);
            }

            return configSettingsFile;
        }

        /// <summary>
        /// This never returns null. Any failure while finding, creating or reading the file is
        /// logged, shown to the user, and replaced by ConeDeviceSettings.Defaults.
        /// </summary>
        private ConeDeviceSettings GetSettingsFromDisk()
        {
            ConeDeviceSettings defaultedSettings = null;

            try
            {
                var configSettingsFile = FindOrCreateSettingsFiles();

                // Read the stored settings on disk to determine if that should override the default settings.
                defaultedSettings = ConeDeviceSettings.Deserialize(configSettingsFile) ??
                                    throw new Exception("Failed to deserialize settings file");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
                UserNotificationPost.SendError(ex.Message, Resources.Failed_to_load_stored_Cone_settings___Using_defaults_);
            }

            if (defaultedSettings == null)
            {
                defaultedSettings = ConeDeviceSettings.Defaults;
            }

            // For settings below version 2, every actuator's open and close transition times are
            // overwritten with the current actuator defaults. Stored values from the older file
            // format are not kept.
            if (defaultedSettings.SettingsVersion < TransitionTimeSettingChangeVersion)
            {
                // If the defaults open and close transition times are already defaulted, copy them over
                // before saving anything. This should not be needed due to implicitly validating and correcting,
                // but just keeping this to not accidentally wipe out these defaults.
                foreach (var moduleSettings in defaultedSettings.Modules)
                foreach (var actuatorSettings in moduleSettings.Actuators)
                {
                    actuatorSettings.CloseTransitionTime =
                        PlanterActuatorSettings.Defaults.CloseTransitionTime;
                    actuatorSettings.OpenTransitionTime = PlanterActuatorSettings.Defaults.OpenTransitionTime;
                }
            }

            return defaultedSettings;
        }

        /// <summary>
        /// Register and unregister must list the same five settings. Registering happens only after
        /// the firmware is enabled, and unregistering happens right after the base disable.
        /// </summary>
        private void RegisterSettings()
        {
            base.RegisterSetting(ConeStartLeadTimeProperty, ConeStartLeadTimeProperty.PropertyGroup);
            base.RegisterSetting(AlleyMarkerStartLeadTimeProperty, AlleyMarkerStartLeadTimeProperty.PropertyGroup);
            base.RegisterSetting(AlleyMarkerStopLeadTimeProperty, AlleyMarkerStopLeadTimeProperty.PropertyGroup);
            base.RegisterSetting(PlotsPerPassProperty, PlotsPerPassProperty.PropertyGroup);
            base.RegisterSetting(EnableAlleyMarkerProperty, EnableAlleyMarkerProperty.PropertyGroup);
        }

        /// <summary>
        /// StoredSettings is re-read from the live device, so the file always reflects device
        /// values rather than what was last loaded. The write always targets the config root and
        /// never the plugin root.
        /// </summary>
        private void SaveSettingsToDisk()
        {
            Logger.LogInformation("Storing saved settings");

            // Get a fresh read on the current settings in case the parameters on
            // the planter were changed.
            var settings = StoredSettings = ConeDeviceSettings.GetSettingsFromDevice(this, _loggerFactory.CreateLogger<ConeDeviceSettings>());

            // Always save to the config root folder
            var file = Path.Combine(Configuration.ConfigurationRoot, SettingsDirName, SettingsFileName);

            // The existing file is deleted before Save, so a failing Save leaves no config file.
            // The next load then copies the plugin defaults back.
            if (File.Exists(file))
            {
                File.Delete(file);
            }

            settings.Save(file);

            if(IsEnabled || _isEnabling)
            {
                Logger.LogInformation("Settings saved.");
            }
            else
            {
                Logger.LogInformation("Settings saved in a disconnected state.");
            }
        }

        /// <summary>
        /// This runs on every enable and on LoadSettingsFromDisk. It pushes StoredSettings to the
        /// device and then writes the resulting device state back to disk, so disk and device end
        /// up matching.
        /// </summary>
        private async Task SyncSettings()
        {
            // Ensure that all expected actuators are connected.
            if (Actuators.Count < ExpectedActuatorsCount)
            {
                // Will wait for other actuators to connect on the CAN bus to allow
                // initializing their settings, until a 5s timeout.
                Logger.LogInformation("Waiting for actuators to connect");
                // SpinUntil blocks the calling thread for up to 5 s instead of awaiting. The
                // predicate needs exactly eight actuators, so a count that jumps past eight keeps
                // waiting until the timeout and then throws.
                var connected = SpinWait.SpinUntil(() => Actuators.Count == ExpectedActuatorsCount, TimeSpan.FromSeconds(5));
                if (!connected)
                {
                    // The throw leaves EnableDevice through its catch, which disables the device
                    // again and rethrows. LoadSettingsFromDisk gets the exception directly.
                    throw new DeviceEnableException(Devices.Properties.Resource.Failed_to_connect_to_all_actuators_over_CAN_port);
                }
            }

            // Load the costume cone settings next
            Logger.LogInformation("All actuators connected. Loading settings.");
            await StoredSettings.LoadToDevice(this, LoggerFactory);

            await ConeFirmwareDevice.SyncSettings();

            // Ensure that the settings on disk are the latest values from the device
            SaveSettingsToDisk();
        }

        private void UnregisterSettings()
        {
            base.UnregisterSetting(ConeStartLeadTimeProperty, ConeStartLeadTimeProperty.PropertyGroup);
            base.UnregisterSetting(AlleyMarkerStartLeadTimeProperty, AlleyMarkerStartLeadTimeProperty.PropertyGroup);
            base.UnregisterSetting(AlleyMarkerStopLeadTimeProperty, AlleyMarkerStopLeadTimeProperty.PropertyGroup);
            base.UnregisterSetting(PlotsPerPassProperty, PlotsPerPassProperty.PropertyGroup);
            base.UnregisterSetting(EnableAlleyMarkerProperty, EnableAlleyMarkerProperty.PropertyGroup);
        }

        /// <summary>
        /// This is async void because it is an event handler. Exceptions from forwarding go through
        /// e.HandleAsync rather than the caller.
        /// </summary>
        private async void WhenConeFirmwareDeviceDisabled(object sender, DisabledEventArgs e)
        {
            //This improves the disable experience significantly, without this we would needlessly attempt to re-enable while disabling the cone firmware device
            //this prevents that from happening allowing the planter to disable in a timelier manner
            //
            // Additionally - When a firmware update is needed, the device will be automatically disabled,
            // but we want that disabled propagated, none-the-less.
            if ((ConeFirmwareDevice.IsEnabling || _disabling) && e.Error is not FirmwareUpdateRequiredException)
            {
                return;
            }

            // Ensure any events are caught
            await e.HandleAsync(() => RaiseDeviceDisabled(new DisabledEventArgs(this, e.Reason, e.Unexpected, e.Recoverable)));
        }

        private void WhenConeFirmwareDeviceErrorOccurred(object sender, ErrorEventArgs e)
        {
            RaiseErrorOccurred(e);
        }

        private void WhenConeFirmwareDeviceWarningOccurred(object sender, WarningEventArgs e)
        {
            RaiseWarningOccurred(e);
        }

        #endregion

        #region Properties

        public IPlanterActuator AlleyActuator => ConeFirmwareDevice.AlleyActuator;

        public IPlanterActuator ConeActuator => ConeFirmwareDevice.ConeActuator;

        public IPlanterActuator SplitterActuator => ConeFirmwareDevice.SplitterActuator;

        public override bool SupportsCountdown => false;

        public override bool SupportsScripts => false;

        public sealed override string Version { get; }

        #endregion

        #region IPlanter

        /// <summary>
        /// Gets a boolean indicating whether or not the provided collection mode can be used to collect data from plot collectors.
        /// </summary>
        /// <param name="collectionMode">The collection mode.</param>
        /// <inheritdoc />
        public override bool CanCollectInMode(CollectionMode collectionMode)
        {
            // Only Target mode is accepted. Countdown-based overrides throw NotSupportedException,
            // in line with SupportsCountdown being false.
            return collectionMode == CollectionMode.Target;
        }

        /// <inheritdoc />
        public override bool IsManualCycleAllowed => true;

        /// <inheritdoc />
        public override int TotalObservers => IsEnabled ? PlotsPerPass : -1;

        #endregion

        #region IActuatorContainer

        /// <inheritdoc />
        public IReadOnlyList<IPlanterActuator> Actuators => ConeFirmwareDevice.Actuators;

        #endregion


        #region ICollectionInfo

        public string CollectionVerbage => Resources.Plant;

        public string CollectionImagePath => ImagePath;

        #endregion

        #region IPlotCollector

        /// <inheritdoc />
        public override CycleValue GetCycleValue(IDataSourceProperty dataSource, int observer, int completedCycles, int range, int row)
        {
            // Only plot values are produced, so cycle values are always null.
            return null;
        }

        /// <inheritdoc />
        public override PlotValue GetPlotValue(IDataSourceProperty dataSource, int observer, int completedCycles, int range, int row)
        {
            // Values captured at plot completion win. Otherwise a fresh capture of the current
            // value is built and returned without being cached.
            if (_plotValues.TryGetValue(dataSource, out var plotValue))
            {
                return plotValue;
            }

            var builder = ImmutableDictionary.CreateBuilder<DevicePropertyIdentifier, DevicePropertyValueCapture>();

            if (dataSource.Dependencies is not null)
            {
                foreach (var dependency in dataSource.Dependencies)
                {
                    builder.TryAdd(dependency.GetId(), dependency.CaptureValue());
                }
            }

            plotValue = new PlotValue(dataSource.Value, dataSource.DevicePropertyUnits, builder.ToImmutable());

            return plotValue;
        }

        #endregion

        #region IDevice

        /// <inheritdoc />
        public override string Name => DeviceName;

        #endregion
    }
}
