/*
 * Runs a sprayer control device by tying together an actuator module host, an actuator host, a
 * command processor host, a firmware installer and a heartbeat command, all resolved lazily on
 * first use. EnableDevice brings them up in a fixed order: build the actuator pipeline, enable
 * actuators, register commands, start the command processor, validate and attach modules, then cap
 * simultaneous actuations per module. DisableDevice tears them down in roughly the reverse order.
 * The public actuator list comes from a DynamicData pipeline that wraps boom actuators in an
 * application rate monitor while the safety input mode is active, and RefreshActuators makes that
 * pipeline run again. Settings are read and written module host first, then actuator host, and
 * actuator functions are applied afterwards.
 */
using DynamicData;
using DynamicData.Binding;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.DeviceProperties;
using static ELBELIA.Devices.VCG.VCG;
using ELBELIA.Sprayer.Device.Actuators;
using ELBELIA.Sprayer.Device.Emulator;
using DorneBex.Core;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using SprayerResources = ELBELIA.Sprayer.Properties.Resources;
using DeviceResources = ELBELIA.Devices.Properties.Resource;

namespace ELBELIA.Sprayer.Device
{
    /// <summary>
    /// The injection attributes register this class as a singleton and also expose it through the
    /// two interfaces named below.
    /// </summary>
    [Injectable(InjectAs.Singleton)]
    [Injectable<ISprayerFirmwareDevice>(InjectAs.ForwardSingleton)]
    [Injectable<IVCGFirmwareDevice>(InjectAs.ForwardSingleton)]
    public class SprayerFirmwareDevice :
        Devices.Device,
        ISprayerFirmwareDevice
    {
        #region Constants

        public static readonly FirmwareVersionRequirement FirmwareVersionRequirement =
            FirmwareVersionRequirement.ForMinimumVersion(new FirmwareVersion(new Version(7, 58, 0)), false);

        /// <summary>
        /// The same value is returned by Name and used as the device placeholder in log messages.
        /// </summary>
        private const string DeviceName = "SprayerFirmwareDevice";

        #endregion

        #region Fields

        /// <summary>
        /// Receives the module count in SetExpectedActuatorModuleCount, so an emulated setup
        /// follows the same count as the real hosts.
        /// </summary>
        private readonly ISprayerHardwareEmulatorProvider _emulatorProvider;

        /// <summary>
        /// None of these hosts is resolved until its protected accessor is first read.
        /// DisposeAsyncCore checks IsValueCreated, so hosts that were never used are not created
        /// during disposal.
        /// </summary>
        private readonly Lazy<ISprayerActuatorHost> _sprayerActuatorHost;
        private readonly Lazy<IActuatorModuleHost<ISprayerActuatorModule>> _actuatorModuleHost;
        private readonly Lazy<ICommandProcessorHost> _commandProcessorHost;
        private readonly Lazy<IFirmwareInstaller> _firmwareInstaller;
        private readonly Lazy<HostHeartbeatCommand> _hostHeartbeatCommand;

        /// <summary>
        /// Bound by CreateActuatorSourceSubscription and still null before the first enable, so
        /// Actuators returns null until then.
        /// </summary>
        private ReadOnlyObservableCollection<ISprayerActuator> _actuators;
        private IDisposable _actuatorSourceSubscription;

        /// <summary>
        /// Starts at 0. GetHardwareModules and RegisterActuatorCommands keep only items whose
        /// ModuleNumber is at or below this value, so at 0 only numbers of 0 or less pass.
        /// </summary>
        private int _expectedActuatorModuleCount;
        private bool _isDeveloperModeActive;
        /// <summary>
        /// Created together with the actuator subscription on the first enable. RefreshActuators
        /// relies on it existing, so refreshes belong after that point.
        /// </summary>
        private Subject<Unit> _refreshBoomsObserver;

        #endregion

        #region Constructors

        /// <summary>
        /// Only stores the dependencies and checks them for null; no lazy host is resolved here.
        /// </summary>
        public SprayerFirmwareDevice(
            IVCGCommandRegistry commandRegistry,
            ISprayerHardwareEmulatorProvider emulatorProvider,
            Lazy<IActuatorModuleHost<ISprayerActuatorModule>> actuatorModuleHost,
            Lazy<ISprayerActuatorHost> sprayerActuatorHost,
            Lazy<ICommandProcessorHost> commandProcessorHost,
            Lazy<IFirmwareInstaller> firmwareInstaller,
            Lazy<HostHeartbeatCommand> hostHeartbeatCommand,
            ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            _emulatorProvider = emulatorProvider ??
                throw new ArgumentNullException(nameof(emulatorProvider));
            CommandRegistry = commandRegistry ??
                throw new ArgumentNullException(nameof(commandRegistry));

            _actuatorModuleHost = actuatorModuleHost ??
                throw new ArgumentNullException(nameof(actuatorModuleHost));
            _sprayerActuatorHost = sprayerActuatorHost ??
                throw new ArgumentNullException(nameof(sprayerActuatorHost));
            _commandProcessorHost = commandProcessorHost ??
                throw new ArgumentNullException(nameof(commandProcessorHost));
            _firmwareInstaller = firmwareInstaller ??
                throw new ArgumentNullException(nameof(firmwareInstaller));
            _hostHeartbeatCommand = hostHeartbeatCommand ??
                throw new ArgumentNullException(nameof(hostHeartbeatCommand));

            Logger.LogInformation("{Device} constructed", DeviceName);

            // The setting accepts only defined CanCommunicationTransport values and shows each one
            // in pick lists through its GetDisplayName text.
            CanCommunicationTransportSetting = RegisterSetting(
                propertyName: "CanCommunicationTransport",
                displayName: DeviceResources.CanCommunicationTransport_DisplayName,
                description: DeviceResources.CanCommunicationTransport_Description,
                group: VCGPropertyGroups.SystemSettings,
                autoHide: true,
                validator: new EnumValidator<CanCommunicationTransport>(),
                valueFormatter: new EnumPickListValueFormatter<CanCommunicationTransport>(t => t.GetDisplayName()));
        }

        #endregion

        #region Properties

        #region Device Settings

        public DeviceSetting<CanCommunicationTransport> CanCommunicationTransportSetting { get; }

        #endregion

        #region Hardware Modules

        protected IActuatorModuleHost<ISprayerActuatorModule> ActuatorModuleHost => _actuatorModuleHost.Value;

        #endregion

        #region Behaviors

        protected ISprayerActuatorHost SprayerActuatorHost => _sprayerActuatorHost.Value;
        protected ICommandProcessorHost CommandProcessorHost => _commandProcessorHost.Value;
        protected IFirmwareInstaller FirmwareInstaller => _firmwareInstaller.Value;
        protected HostHeartbeatCommand HostHeartbeatCommand => _hostHeartbeatCommand.Value;

        #endregion

        /// <summary>
        /// True while EnableDevice or a module-count reconnect is running. While it is set,
        /// NotifyErrorOccurred logs errors instead of raising them.
        /// </summary>
        public bool IsEnabling { get; protected set; }

        #endregion

        #region IDevice Implementation

        #region Properties

        public override string Name => DeviceName;

        #endregion

        #endregion

        #region ISprayerFirmwareDevice Implementation

        #region Properties

        public IReadOnlyList<ISprayerActuatorModule> ActuatorModules => ActuatorModuleHost.ConnectedModules;
        public IReadOnlyList<ISprayerActuator> Actuators => _actuators;

        /// <summary>
        /// Expects eight connected actuators per module: 3 modules need at least 24. With no
        /// modules, 0 &gt;= 0 gives true.
        /// </summary>
        public bool AllActuatorsConnected =>
            SprayerActuatorHost.ConnectedActuators.Count >= ActuatorModules.Count * 8;

        public IVCGCommandProcessor CommandProcessor => CommandProcessorHost.CommandProcessor;

        /// <summary>
        /// Declared with new, so code that reaches the device through a Devices.Device reference
        /// sees the base member, not this registry.
        /// </summary>
        public new IVCGCommandRegistry CommandRegistry { get; }

        public override string Version => "1.0";

        #endregion

        #region Boom Control Methods

        /// <summary>
        /// Disables boom sensors.
        /// </summary>
        public async Task DisableDigitalSensors()
        {
            // Disable the pressure sensors on all the modules.
            foreach (var module in ActuatorModules)
            {
                // Runs per module before the host input mode changes, so each module stops using
                // its sensors first.
                module.DisableDigitalSensors();
            }

            // Dispose of the current pressure monitor so that we can create a new one.
            PressureMonitor?.Dispose();
            PressureMonitor = null;

            // Once the mode is plain digital input, the RefreshActuators call below reruns
            // ConvertBoomForFlowMonitoring, which then returns boom actuators unwrapped.
            await ActuatorModuleHost
                .SetDigitalInputMode(DigitalInputMode.DigitalInput)
                .ConfigureAwait(false);
            RefreshActuators();
        }

        /// <summary>
        /// Enables boom sensors.
        /// </summary>
        public async Task EnableDigitalSensors()
        {
            // Enable the pressure sensors.
            foreach (var module in ActuatorModules)
            {
                module.EnableDigitalSensors();
            }

            // First() throws InvalidOperationException when the host has no modules. The monitor
            // reads pressure and thresholds from that first module only.
            var firstModule = this.ActuatorModuleHost.Modules.First();

            PressureMonitor =
                new PressureSensorMonitor(
                    firstModule.PressureProperty,
                    firstModule.PressureMinimumThresholdProperty,
                    firstModule.PressureMaximumThresholdProperty);

            // The mode has to change before RefreshActuators, because ConvertBoomForFlowMonitoring
            // wraps booms only while this mode is active.
            await ActuatorModuleHost
                .SetDigitalInputMode(DigitalInputMode.DigitalInputDevice2SafetyFunction);

            RefreshActuators();
        }

        /// <summary>
        /// Refreshes the current state of values for all actuators.
        /// </summary>
        public void RefreshActuators()
        {
            // Each pulse makes AutoRefreshOnObservable emit a refresh for every actuator, and
            // transformOnRefresh then runs ConvertBoomForFlowMonitoring on each one again.
            _refreshBoomsObserver.OnNext(Unit.Default);
        }

        #endregion

        #endregion

        #region IVCGFirmwareDevice Implementation

        /// <summary>
        /// Filters by the expected count, not by what is connected. For example, an expected count
        /// of 2 with modules numbered 1 to 4 returns modules 1 and 2.
        /// </summary>
        IList<IDeviceModule> IVCGFirmwareDevice.GetHardwareModules()
        {
            return ActuatorModuleHost.Modules
                .Where(m => m.ModuleNumber <= _expectedActuatorModuleCount)
                .Cast<IDeviceModule>()
                .ToList();
        }

        #endregion

        #region IDeviceModule Implementation

        #region Methods

        /// <summary>
        /// Stores immutable settings, then mutable ones, module host before actuator host each
        /// time. The &amp;= operator does not short-circuit, so all four stores run even after one
        /// fails. ApplyActuatorFunctions is reached only when every store returned true.
        /// </summary>
        public async Task SyncSettings()
        {
            var settingsSynced = await ActuatorModuleHost.StoreImmutableModuleSettings();
            settingsSynced &= await SprayerActuatorHost.StoreImmutableActuatorSettings();

            settingsSynced &= await ActuatorModuleHost.StoreMutableModuleSettings();
            settingsSynced &= await SprayerActuatorHost.StoreMutableActuatorSettings();

            if (!settingsSynced)
            {
                throw new DeviceEnableException(DeviceResources.Failed_to_Synchronize_Settings_with_Device);
            }

            await SprayerActuatorHost.ApplyActuatorFunctions();
        }

        #endregion

        #region Events

        #region SettingsChanged

        public ValueTask NotifySettingsChanged() => RaiseSettingsChanged();

        #endregion

        #region WarningOccurred

        public void NotifyWarningOccurred(WarningEventArgs args)
        {
            RaiseWarningOccurred(args);
        }

        #endregion

        #region ErrorOccurred

        public void NotifyErrorOccurred(ErrorEventArgs args)
        {
            // While enabling, a failure is expected to show up as an exception from EnableDevice,
            // so the user is not also shown this error event.
            if (IsEnabling)
            {
                Logger.LogError(args.Message);
                Logger.LogWarning("{SprayerFirmwareDevice} declining to notify user of error, because it is currently enabling", DeviceName);
            }
            else
            {
                RaiseErrorOccurred(args);
            }
        }

        #endregion

        #endregion

        #endregion

        #region IVCGCommandProcessorAware Methods

        /// <summary>
        /// Both members pass straight through to the command processor host.
        /// </summary>
        public Task ProcessCanError(CanErrorReceivedEventArgs errorArgs) =>
            CommandProcessorHost.ProcessCanError(errorArgs);

        public Task<ErrorEventArgs> NotifyCommandFailed(IVCGCommand command) =>
            CommandProcessorHost.NotifyCommandFailed(command);

        #endregion

        #region IFirmwareInstallable Implementation

        /// <summary>
        /// Builds a new one-element array on every read.
        /// </summary>
        public IList<IFirmwareInstaller> FirmwareInstallers => new[] { FirmwareInstaller };

        public void AddFirmwareSearchPath(string path)
        {
            FirmwareInstaller.AddSearchPath(path);
        }

        #endregion

        #region IVCGModule Implementation

        /// <summary>
        /// These explicit implementations forward to the base class accessors, so IVCGModule
        /// callers share the device's own property storage.
        /// </summary>
        T IVCGModule.GetValue<T>(string propertyName) => base.GetValue<T>(propertyName);
        void IVCGModule.SetValue<T>(T value, string propertyName) => base.SetValue(value, propertyName);
        void IVCGModule.TrySetValue<T>(T value, bool coerce, string propertyName) =>
            base.TrySetValue(value, coerce, propertyName);

        #endregion

        #region ISupportsUnconfiguredActuatorModuleSetup Implementation

        /// <summary>
        /// Does nothing when the requested count already matches this device and both hosts.
        /// Otherwise it updates all four holders of the count, and it reconnects only when the
        /// device is enabling or enabled.
        /// </summary>
        public async Task SetExpectedActuatorModuleCount(int expectedActuatorModuleCount)
        {
            if (expectedActuatorModuleCount != _expectedActuatorModuleCount ||
                expectedActuatorModuleCount != SprayerActuatorHost.ExpectedModuleCount ||
                expectedActuatorModuleCount != ActuatorModuleHost.ExpectedModuleCount)
            {
                var oldCount = _expectedActuatorModuleCount;
                _expectedActuatorModuleCount = expectedActuatorModuleCount;
                SprayerActuatorHost.ExpectedModuleCount = expectedActuatorModuleCount;
                ActuatorModuleHost.ExpectedModuleCount = expectedActuatorModuleCount;
                _emulatorProvider.ActuatorModuleCount = expectedActuatorModuleCount;
                if (IsEnabling || IsEnabled)
                {
                    try
                    {
                        Logger.LogInformation("Attempting to connect to {ExpectedCount} actuator module(s) " +
                            "when previously connected to {PreviousCount}",
                            _expectedActuatorModuleCount, oldCount);
                        // Set here so that errors raised during the reconnect are logged rather
                        // than shown, just as during EnableDevice.
                        IsEnabling = true;
                        try
                        {
                            await ActuatorModuleHost.ValidateModules();
                        }
                        catch (FirmwareUpdateRequiredException firmwareUpdateRequiredException)
                        {
                            var message = SprayerResources.Detected_module_requires_a_firmware_update_Reconnect_to_perform_update;
                            // A module that needs new firmware disables the device through an
                            // event and returns without throwing, so callers of this method see a
                            // normal completion.
                            await RaiseDeviceDisabled(new DisabledEventArgs(this, message, true, false, firmwareUpdateRequiredException));
                            return;
                        }
                        // Modules are detached and then attached again so the device reflects the
                        // module list that ValidateModules just rebuilt.
                        DetachModules();
                        await AttachModules();
                        await ConfigureMaximumSimultaneousActionsPerModule();
                        // Every actuator command is unregistered before the actuator host is
                        // invalidated. The commands are then registered again, filtered by the new
                        // count, so actuators beyond a smaller count stay unregistered.
                        UnregisterActuatorCommands();
                        await SprayerActuatorHost.InvalidateConnectedActuators();
                        RegisterActuatorCommands();
                        Logger.LogInformation("Successfully connected to new number of actuator modules");
                    }
                    catch (Exception e)
                    {
                        // Errors other than the firmware case are logged here and rethrown to the
                        // caller.
                        Logger.LogError(e, "Failed to connect to new number of actuator modules");
                        throw;
                    }
                    finally
                    {
                        IsEnabling = false;
                    }
                }
            }
        }

        #endregion

        #region IBoomController Implementation

        /// <summary>
        /// Applies the flag to every actuator with no early exit. The result is
        /// RequiresSettingsRefresh if any actuator reported it, otherwise Ok.
        /// </summary>
        public SettingsChangeResult SetActuatorOpenStateTimePropertyIsAlwaysHidden(bool isHidden)
        {
            var settingsChangeResult = SettingsChangeResult.Ok;

            foreach (var actuator in SprayerActuatorHost.Actuators)
            {
                if (actuator.SetOpenStateTimePropertyIsAlwaysHidden(isHidden) ==
                    SettingsChangeResult.RequiresSettingsRefresh)
                {
                    settingsChangeResult = SettingsChangeResult.RequiresSettingsRefresh;
                }
            }

            return settingsChangeResult;
        }

        /// <summary>
        /// Indicates what signal the Device 2 safety input is asserted against.
        /// </summary>
        public DigitalInputMode DigitalInputMode => ActuatorModuleHost.DigitalInputMode;

        /// <summary>
        /// Provides access to a <see cref="SensorMonitor"/> object which provides
        /// the current state of the in-line pressure sensor and can raise events in
        /// response to changes in that state.
        /// </summary>
        public SensorMonitor PressureMonitor { get; private set; }

        #endregion

        #region Developer Mode

        /// <summary>
        /// The setter raises DeveloperModeActiveChanged on every assignment, even when the value
        /// does not change.
        /// </summary>
        public bool IsDeveloperModeActive
        {
            get => _isDeveloperModeActive;
            set
            {
                _isDeveloperModeActive = value;
                RaiseDeveloperModeActiveChanged();
            }
        }

        public event EventHandler DeveloperModeActiveChanged;

        #endregion

        #region Methods

        #region Configuration

        /// <summary>
        /// Connect emits the connected actuators as change sets, the refresh subject forces them to
        /// be re-emitted, and each item is converted for flow monitoring. Decorators are disposed
        /// when removed or when the subscription ends, and the result is sorted by
        /// AbsoluteActuatorNumber into _actuators.
        /// </summary>
        private void CreateActuatorSourceSubscription()
        {
            _refreshBoomsObserver = new Subject<Unit>();

            _actuatorSourceSubscription =
                SprayerActuatorHost.ConnectedActuators
                .Connect()
                .AutoRefreshOnObservable(_ => _refreshBoomsObserver)
                .Transform(ConvertBoomForFlowMonitoring, transformOnRefresh: true)
                .OnItemRemoved(a =>
                {
                    if (a is ApplicationRateMonitoringDecorator appRateSprayerActuator)
                    {
                        appRateSprayerActuator.Dispose();
                    }
                }, invokeOnUnsubscribe: true)
                .Sort(SortExpressionComparer<ISprayerActuator>.Ascending(t => t.AbsoluteActuatorNumber))
                .Bind(out _actuators)
                .Subscribe();
        }

        /// <summary>
        /// Commands are reset and actuator commands unregistered before the command processor is
        /// disabled, then modules and actuators are disabled. The actuator subscription is kept, so
        /// a later enable reuses it.
        /// </summary>
        protected override async Task DisableDevice()
        {
            Logger.LogInformation( "Disabling {SprayerFirmwareDevice}", Name);

            ResetCommands();

            DetachModules();
            UnregisterActuatorCommands();

            await CommandProcessorHost.Disable().ConfigureAwait(false);
            await ActuatorModuleHost.DisableModules().ConfigureAwait(false);
            await SprayerActuatorHost.Disable().ConfigureAwait(false);

            PressureMonitor?.Dispose();
            PressureMonitor = null;
        }

        protected override async ValueTask DisposeAsyncCore()
        {
            // The refresh subject is disposed before the subscription, with the module, actuator
            // and command processor hosts disposed after both.
            // Both are made on the first enable; a device never enabled has neither.
            _refreshBoomsObserver?.Dispose();
            _actuatorSourceSubscription?.Dispose();

            // Hosts never asked for are not made now: the container may already be disposing.
            if (_actuatorModuleHost.IsValueCreated) await ActuatorModuleHost.DisposeAsync().ConfigureAwait(false);
            if (_sprayerActuatorHost.IsValueCreated) await SprayerActuatorHost.DisposeAsync().ConfigureAwait(false);
            if (_commandProcessorHost.IsValueCreated) await CommandProcessorHost.DisposeAsync().ConfigureAwait(false);

            // The base class is disposed last, after this device's own resources.
            await base.DisposeAsyncCore();
        }

        /// <summary>
        /// Runs with IsEnabling set for its whole length; the finally block clears it on success or
        /// failure.
        /// </summary>
        protected override async Task<bool> EnableDevice()
        {
            try
            {
                IsEnabling = true;

                Logger.LogInformation( "Enabling {SprayerFirmwareDevice}", Name);

                // Recreate the subscription if not done already.
                if (_actuatorSourceSubscription == null)
                {
                    CreateActuatorSourceSubscription();
                }
                await SprayerActuatorHost.Enable().ConfigureAwait(false);
                // Actuator commands and the heartbeat are registered before ActivateAndEnable, so
                // the registry it receives already holds them.
                RegisterActuatorCommands();
                CommandRegistry.RegisterCommand(HostHeartbeatCommand);
                await CommandProcessorHost.ActivateAndEnable(CommandRegistry).ConfigureAwait(false);
                await ActuatorModuleHost.ValidateModules().ConfigureAwait(false);
                // A module-count mismatch only shows a warning; enabling continues with the
                // modules that were detected.
                if (!ActuatorModuleHost.ExpectedModulesCommunicated)
                {
                    var message = string.Format(
                        SprayerResources.The_number_of_detected_actuator_modules_is__0__but__1__were_expected_Go_to_Setup__Applicator__System_and_make_sure_the_Connected_Modules_setting_is_correct,
                        ActuatorModuleHost.DetectedModulesCount,
                        ActuatorModuleHost.ExpectedModuleCount);
                    await UserNotification.ShowWarning(message, SprayerResources.Unexpected_Number_of_Modules)
                        .ConfigureAwait(false);
                }

                await AttachModules().ConfigureAwait(false);
                await ConfigureMaximumSimultaneousActionsPerModule().ConfigureAwait(false);

                // The result of enabling is taken from whether the command processor ended up
                // enabled.
                return CommandProcessor.IsEnabled;
            }
            catch (FirmwareUpdateRequiredException firmwareEx)
            {
                // A firmware update requirement disables the device and is rethrown wrapped in a
                // DeviceEnableException. Any other exception disables the device and is rethrown
                // unchanged.
                await Disable().ConfigureAwait(false);
                throw new DeviceEnableException("Firmware Update Required", firmwareEx);
            }
            catch (Exception ex)
            {
                Logger.LogDebug(ex, "Exception thrown while enabling {SprayerFirmwareDevice}", Name);
                await Disable().ConfigureAwait(false);
                throw;
            }
            finally
            {
                IsEnabling = false;
            }
        }

        protected virtual void RaiseDeveloperModeActiveChanged()
        {
            DeveloperModeActiveChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The base refresh runs first. Mutable settings are then read back, modules before
        /// actuators.
        /// </summary>
        protected override async Task RefreshSettingsCore()
        {
            await base.RefreshSettingsCore();

            await ActuatorModuleHost.QueryMutableModuleSettings();
            await SprayerActuatorHost.QueryMutableActuatorSettings();

            // The actuator host reapplies the functions on every call, even if the settings that
            // were read back look unchanged.
            await SprayerActuatorHost.ApplyActuatorFunctions();
        }

        /// <summary>
        /// Unlike SyncSettings, this stores only mutable settings and ignores the result of each
        /// store.
        /// </summary>
        protected override async Task SaveSettingsCore()
        {
            await base.SaveSettingsCore();

            await ActuatorModuleHost.StoreMutableModuleSettings();
            await SprayerActuatorHost.StoreMutableActuatorSettings();

            await SprayerActuatorHost.ApplyActuatorFunctions();
        }

        /// <summary>
        /// Adds each connected module one at a time, in ActuatorModules order.
        /// </summary>
        private async Task AttachModules()
        {
            foreach (var m in ActuatorModules)
            {
                await AddModule(m);
            }
        }

        /// <summary>
        /// First queries PCB and BOM revisions for every module, then caps simultaneous actuations
        /// per module. A revision query failure becomes a DeviceEnableException naming the module,
        /// and the original exception is not attached.
        /// </summary>
        private async Task ConfigureMaximumSimultaneousActionsPerModule()
        {
            Logger.LogInformation("Querying PCB Revision from all connected modules.");

            foreach (var module in ActuatorModules)
            {
                try
                {
                    await module.ModuleInfo.PCBRevision.QueryPropertyValue();
                    await module.ModuleInfo.BOMRevision.QueryPropertyValue();
                }
                catch (Exception)
                {
                    throw new DeviceEnableException(string.Format(
                        SprayerResources.Failed_to_Determine_Module__0__Board_Revision, module.ModuleNumber));
                }
            }

            foreach (var module in ActuatorModules)
            {
                // The protector is taken from the first actuator with the same module number. No
                // matching actuator, or one with a null Protector, aborts enabling.
                var actuator = SprayerActuatorHost.Actuators.FirstOrDefault(
                    a => a.ModuleNumber == module.ModuleNumber);
                if (actuator?.Protector is null)
                {
                    throw new DeviceEnableException(string.Format(
                        SprayerResources.Failed_to_assign_max_number_of_simultaneous_actuations_for_module__0_,
                        module.ModuleNumber));
                }

                // Runs only after the first loop, so every module's revision values have already
                // been queried.
                var max = module.DetermineMaxSimultaneousActuations();
                var protector = actuator.Protector;
                Logger.LogInformation("Setting MaxSimultaneousActuations to {Max} on module {ModuleNumber}",
                    max, module.ModuleNumber);
                protector.ConfigureMaxSimultaneousActuations(max);
            }
        }

        /// <summary>
        /// Returns the actuator unchanged unless it is a boom, the safety input mode is active, and
        /// every property list is long enough for its index.
        /// </summary>
        private ISprayerActuator ConvertBoomForFlowMonitoring(ISprayerActuator sprayerActuator)
        {
            if (sprayerActuator.ActuatorFunction != SprayerActuatorFunction.Boom)
            {
                return sprayerActuator;
            }

            if (this.ActuatorModuleHost.DigitalInputMode != DigitalInputMode.DigitalInputDevice2SafetyFunction)
            {
                return sprayerActuator;
            }

            // BoomNumber counts from 1 and the lists are flattened across modules in
            // ActuatorModules order. If each module gives four entries, boom 6 maps to index 5,
            // the second entry of the second module.
            var boomIndex = sprayerActuator.BoomNumber - 1;

            var applicationRateProperties =
                this.ActuatorModules.SelectMany(m => m.ApplicationRateProperties).ToList();

            // A missing application rate entry falls back without logging, unlike the threshold
            // and flow rate checks below.
            if (boomIndex >= applicationRateProperties.Count)
            {
                return sprayerActuator;
            }

            var applicationRateMinimumThresholdSettings =
                this.ActuatorModules.SelectMany(m => m.ApplicationRateMinimumThresholdProperties).ToList();

            var applicationRateMaximumThresholdSettings =
                this.ActuatorModules.SelectMany(m => m.ApplicationRateMaximumThresholdProperties).ToList();

            if (boomIndex >= applicationRateMinimumThresholdSettings.Count ||
                boomIndex >= applicationRateMaximumThresholdSettings.Count)
            {
                Logger.LogError("The min/max threshold properties could not be found. Falling back to standard sprayer actuator without flow monitoring.");
                return sprayerActuator;
            }

            var flowRateValues = ActuatorModules
                .SelectMany(m => m.FlowRateProperties)
                .ToList();

            if (boomIndex >= flowRateValues.Count ||
                boomIndex >= flowRateValues.Count)
            {
                Logger.LogError("The flow rate property could not be found. Falling back to standard sprayer actuator without flow monitoring.");
                return sprayerActuator;
            }

            // Returns a decorator that pairs the actuator with the flow rate, application rate and
            // threshold properties at the same index.
            return new ApplicationRateMonitoringDecorator(
                sprayerActuator,
                flowRateValues[boomIndex],
                applicationRateProperties[boomIndex],
                applicationRateMinimumThresholdSettings[boomIndex],
                applicationRateMaximumThresholdSettings[boomIndex]);
        }

        private void DetachModules()
        {
            // Modules can be null, for example before validation has filled them in; detaching is
            // then skipped.
            if (ActuatorModuleHost.Modules is null)
            {
                return;
            }

            // Removes every module the host lists, not only the connected ones that AttachModules
            // added.
            foreach (var m in ActuatorModuleHost.Modules)
            {
                RemoveModule(m);
            }
        }

        private void RegisterActuatorCommands()
        {
            // Only actuators within the expected module count are registered. Each one is
            // activated at once only when the command processor is already enabled; otherwise
            // ActivateAndEnable deals with the registry later.
            foreach (var a in SprayerActuatorHost.Actuators.Where(a => a.ModuleNumber <= _expectedActuatorModuleCount))
            {
                CommandRegistry.RegisterCommand(a);
                if (CommandProcessor?.IsEnabled == true)
                {
                    CommandProcessor.ActivateCommand(a);
                }
            }
        }

        private void ResetCommands()
        {
            // Resets every registered command, including the heartbeat as well as the actuator
            // commands.
            foreach (var c in CommandRegistry)
            {
                c.Reset();
            }
        }

        private void UnregisterActuatorCommands()
        {
            // Covers all actuators without the count filter, so commands registered under an
            // earlier, larger count are removed as well.
            foreach (var a in SprayerActuatorHost.Actuators)
            {
                CommandRegistry.UnregisterCommand(a);
                CommandProcessor?.DeactivateCommand(a);
            }
        }

        #endregion

        #endregion
    }
}
