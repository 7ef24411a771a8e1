using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Cone.Device.Actuators;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.DeviceProperties;
using Microsoft.Extensions.Logging;
using ErrorEventArgs = ELBELIA.Devices.ErrorEventArgs;
using SpatialPlot = ELBELIA.Gnss.Plugin.SpatialPlot;

namespace ELBELIA.Cone.Device
{
    /// <summary>
    /// Device intended for control of the Cone Planter actuators.
    /// </summary>
    public class ConeFirmwareDevice : Devices.Device, IConeFirmwareDevice
    {
        #region constructors

        /// <summary>
        /// Initialize must be called before enabling or before using any host-backed member,
        /// because those members dereference the hosts with the null-forgiving operator.
        /// </summary>
        public ConeFirmwareDevice(IVCGCommandRegistry commandRegistry, ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            CommandRegistry = commandRegistry;
            CanCommunicationTransportSetting = RegisterSetting(nameof(CanCommunicationTransport), Resource.CanCommunicationTransport_DisplayName, Resource.CanCommunicationTransport_Description, VCGPropertyGroups.SystemSettings, validator: new EnumValidator<CanCommunicationTransport>(), formatter: new EnumPickListValueFormatter<CanCommunicationTransport>(t => t.GetDisplayName()), defaultValue: default(CanCommunicationTransport));
        }

        #endregion

        #region constants

        private const string DeviceName = "PlanterFirmwareDevice";

        #endregion

        #region members
        private IPlanterActuatorHost? _actuatorHost;
        private IActuatorModuleHost<IActuatorModule>? _actuatorModuleHost;
        private ICommandProcessorHost? _commandProcessorHost;

        private HostHeartbeatCommand? _hostHeartbeatCommand;
        private bool _isDeveloperModeActive;

        #endregion

        #region public properties

        /// <summary>
        /// CAN communication transport setting
        /// </summary>
        public DeviceSetting<CanCommunicationTransport> CanCommunicationTransportSetting { get; }

        /// <summary>
        /// Access to the firmware installer instance created for this instance.
        /// </summary>
        protected IFirmwareInstaller? FirmwareInstaller { get; private set; }

        /// <summary>
        /// Gets the actuator on which the alley gate is mounted.
        /// If no actuator is mounted for the alley gate, calling methods on this interface result in no-op.
        /// </summary>
        public IPlanterActuator? AlleyActuator => _actuatorHost!.AlleyActuator;

        /// <summary>
        /// Gets the actuator on which the cone gate is mounted.
        /// If no actuator is mounted for the cone gate, calling methods on this interface result in no-op.
        /// </summary>
        public IPlanterActuator? ConeActuator => _actuatorHost!.ConeActuator;

        /// <summary>
        /// Gets the actuator on which the splitter gates are mounted.
        /// If no actuator is mounted for the splitter gates, calling methods on this interface result in no-op.
        /// </summary>
        public IPlanterActuator? SplitterActuator => _actuatorHost!.SplitterActuator;
        /// <summary>
        /// Gets the first connected actuator module, if any.
        /// </summary>
        public IActuatorModule? PlanterActuatorModule => _actuatorModuleHost!.ConnectedModules.FirstOrDefault();

        /// <summary>
        /// Gets a collection of valid actuators connected to the device. Calling methods on the actuator that returned from this property result in
        /// sending commands only for valid modules.
        /// </summary>
        public IReadOnlyList<IPlanterActuator> Actuators => _actuatorHost!.ConnectedActuators.Where(actuator => actuator.ModuleNumber == PlanterActuatorModule?.ModuleNumber).ToList();

        public async Task SyncSettings()
        {
            // Immutable settings are stored before mutable ones, and module settings before
            // actuator settings. Each store still runs when an earlier one has failed, because the
            // results are only combined with &=.
            var result = await _actuatorModuleHost!.StoreImmutableModuleSettings();
            result &= await _actuatorHost!.StoreImmutableActuatorSettings();
            result &= await _actuatorModuleHost.StoreMutableModuleSettings();
            result &= await _actuatorHost.StoreMutableActuatorSettings();

            // One failed store is enough to fail the whole sync, and it is reported as an enable
            // failure.
            if (!result)
            {
                throw new DeviceEnableException(Resource.Failed_to_Synchronize_Settings_with_Device);
            }
        }
        #endregion

        #region IConeFirmwareDevice implementation

        /// <summary>
        /// Gets the device name.
        /// </summary>
        public override string Name => DeviceName;

        public override string Version => "1.0";

        /// <summary>
        /// Gets the command processor to request processing commands on the attached VCG.
        /// Clients can create new instances of IVCGCommand from scratch and enqueue them for processing here.
        /// Note that commands must be activated before they can be enqueued.
        /// The processor is only active when the device state is <see cref="DeviceState.Enabled"/>
        /// </summary>
        public IVCGCommandProcessor? CommandProcessor => _commandProcessorHost!.CommandProcessor;

        public IVCGCommandRegistry CommandRegistry { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the device is operating in Developer mode. Developer mode allows direct manual control of device and is intended for experts only.
        /// </summary>
        public bool IsDeveloperModeActive
        {
            get => _isDeveloperModeActive; set
            {
                _isDeveloperModeActive = value;
                RaiseDeveloperModeActiveChanged();
            }
        }

        public bool IsEnabling { get; private set; }

        public ValueTask NotifySettingsChanged() => RaiseSettingsChanged();
        public void NotifyWarningOccurred(WarningEventArgs args)
        {
            RaiseWarningOccurred(args);
        }

        /// <summary>
        /// Errors raised while enabling are only logged, so transient faults during startup never
        /// reach the user.
        /// </summary>
        public void NotifyErrorOccurred(ErrorEventArgs args)
        {
            if (IsEnabling)
            {
                Logger.LogError(args.Message);
                Logger.LogWarning("{DeviceType} declining to notify user of error, because it is currently enabling", nameof(ConeFirmwareDevice));
                return;
            }

            RaiseErrorOccurred(args);
        }
        public Task ProcessCanError(CanErrorReceivedEventArgs errorArgs)
        {
            return _commandProcessorHost!.ProcessCanError(errorArgs);
        }

        public Task<ErrorEventArgs?> NotifyCommandFailed(IVCGCommand command) => _commandProcessorHost!.NotifyCommandFailed(command);

        /// <summary>
        /// Always holds exactly one entry, which is null until Initialize runs.
        /// </summary>
        public IList<IFirmwareInstaller?> FirmwareInstallers => new IFirmwareInstaller?[] { FirmwareInstaller };

        public void AddFirmwareSearchPath(string path)
        {
            FirmwareInstaller!.AddSearchPath(path);
        }

        #endregion

        #region IVCGModule implementation

        T IVCGModule.GetValue<T>(string propertyName) => GetValue<T>(propertyName);

        void IVCGModule.SetValue<T>(T value, string propertyName) => SetValue(value, propertyName);

        void IVCGModule.TrySetValue<T>(T value, bool coerce, string propertyName) => TrySetValue(value, coerce, propertyName);
        #endregion

        #region IVCGFirmmwareDevice implementation
        IList<IDeviceModule> IVCGFirmwareDevice.GetHardwareModules()
        {
            // Modules numbered above the expected count are left out.
            return _actuatorModuleHost!.Modules.Where(m => m.ModuleNumber <= _actuatorModuleHost.ExpectedModuleCount).Cast<IDeviceModule>().ToList();
        }
        #endregion

        #region events

        public event EventHandler? DeveloperModeActiveChanged;

        #endregion

        #region public methods

        /// <summary>
        /// Completes the setup for the actuator device.
        /// </summary>
        public void Initialize(IActuatorModuleHost<IActuatorModule> actuatorModuleHost, IPlanterActuatorHost actuatorHost, ICommandProcessorHost commandProcessorHost, IFirmwareInstaller firmwareInstaller, HostHeartbeatCommand hostHeartbeatCommand)
        {
            _actuatorModuleHost = actuatorModuleHost;
            _actuatorHost = actuatorHost;
            _commandProcessorHost = commandProcessorHost;
            FirmwareInstaller = firmwareInstaller;
            _hostHeartbeatCommand = hostHeartbeatCommand;
            Logger.LogInformation("{Device} initialized", Name);
        }

        #endregion

        #region protected methods

        /// <summary>
        /// Commands are reset, modules detached and actuator commands unregistered before the
        /// command processor and modules are disabled.
        /// </summary>
        protected override async Task DisableDevice()
        {
            Logger.LogInformation("Disabling {Device}", Name);
            ResetCommands();
            DetachModules();
            UnregisterActuatorCommands();
            await _commandProcessorHost!.Disable().ConfigureAwait(continueOnCapturedContext: false);
            await _actuatorModuleHost!.DisableModules().ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Actuators must be found before their commands are registered. Commands must be
        /// registered before the processor is activated, so that activation covers them.
        /// </summary>
        protected override async Task<bool> EnableDevice()
        {
            try
            {
                IsEnabling = true;
                Logger.LogInformation("Enabling {Device}", Name);
                await _actuatorHost!.FindActuators();
 
                RegisterActuatorCommands();
                CommandRegistry.RegisterCommand(_hostHeartbeatCommand!);

                // Modules are validated only after the processor is enabled, and are attached only
                // after validation passes.
                await _commandProcessorHost!.ActivateAndEnable(CommandRegistry);
                await _actuatorModuleHost!.ValidateModules();
                await AttachModules();
                // Success depends on whether the command processor actually ended up enabled.
                return CommandProcessor!.IsEnabled;
            }
            catch (FirmwareUpdateRequiredException updateRequiredException)
            {
                await Disable();
                throw new DeviceEnableException("Firmware Update Required", updateRequiredException);
            }
            catch (Exception ex)
            {
                Logger.LogDebug(ex, "Exception thrown while enabling {Device}", Name);
                await Disable();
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

        protected override async Task RefreshSettingsCore()
        {
            await base.RefreshSettingsCore();
            await _actuatorModuleHost!.QueryMutableModuleSettings();
            await _actuatorHost!.QueryMutableActuatorSettings();
        }

        protected override async Task SaveSettingsCore()
        {
            await base.SaveSettingsCore();
            await _actuatorModuleHost!.StoreMutableModuleSettings();
            await _actuatorHost!.StoreMutableActuatorSettings();
        }
        #endregion

        #region private methods

        private async Task AttachModules()
        {
            foreach (var module in _actuatorModuleHost!.ConnectedModules)
            {
                await AddModule(module);
            }
        }

        private void DetachModules()
        {
            if (_actuatorModuleHost!.Modules is null)
            {
                return;
            }
            foreach (var module in _actuatorModuleHost.Modules)
            {
                RemoveModule(module);
            }
        }

        private void RegisterActuatorCommands()
        {
            // Actuators on modules numbered above the expected count are never registered.
            foreach (var actuator in _actuatorHost!.Actuators.Where(a => a.ModuleNumber <= _actuatorModuleHost!.ExpectedModuleCount))
            {
                CommandRegistry.RegisterCommand(actuator);
                // During enable the processor is not yet enabled, so activation is left to
                // ActivateAndEnable.
                if (CommandProcessor?.IsEnabled ?? false)
                {
                    CommandProcessor.ActivateCommand(actuator);
                }
            }
        }

        private void ResetCommands()
        {
            foreach (var command in CommandRegistry)
            {
                command.Reset();
            }
        }

        private void UnregisterActuatorCommands()
        {
            // Every actuator is unregistered here, including ones that were skipped at
            // registration.
            foreach (var actuator in _actuatorHost!.Actuators)
            {
                CommandRegistry.UnregisterCommand(actuator);
                CommandProcessor?.DeactivateCommand(actuator);
            }
        }

        #endregion
    }

    public class SpatialPlotChangedEventArgs : EventArgs
    {
        public SpatialPlotChangedEventArgs(SpatialPlot previous, SpatialPlot nextPlot)
        {
            Previous = previous;
            Next = nextPlot;
        }

        public SpatialPlot Next { get; }

        public SpatialPlot Previous { get; }
    }
}
